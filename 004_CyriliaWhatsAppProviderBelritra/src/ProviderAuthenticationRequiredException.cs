using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// No usable Belritra access token: the operator has to log in again.
/// </summary>
public sealed class ProviderAuthenticationRequiredException : ProviderAuthenticationException
{
}
