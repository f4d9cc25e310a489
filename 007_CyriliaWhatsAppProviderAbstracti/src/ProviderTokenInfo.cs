/*
 * Holds a provider access token, where every field except AccessToken is nullable.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions;

public sealed record ProviderTokenInfo(
    string AccessToken,
    int? ExpiresInSeconds,
    string? TokenType,
    string? RefreshToken,
    string? Scope);
