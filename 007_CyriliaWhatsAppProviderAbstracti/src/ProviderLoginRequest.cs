/*
 * Carries provider login credentials; RememberMe is true when the caller omits it.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions;

public sealed record ProviderLoginRequest(
    string UserNameOrEmailAddress,
    string Password,
    bool RememberMe = true);
