/*
 * Persists, loads and clears one provider account's token session in dbo.ProviderSession. Each
 * token passes through the secret protector as UTF-8 bytes on the way in and is decoded back to a
 * string on the way out. Saving and clearing act on the row of a given account. Loading picks the
 * newest active session of any enabled account, so callers see a single session at a time.
 */
using System.Data;
using System.Text;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// One session row per provider account. Tokens are stored only in protected form.
/// </summary>
public sealed class ProviderSessionStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect, ISecretProtector protector)
    : IProviderSessionStore
{
    /// <summary>
    /// The update runs first and the insert only when no row matched, which keeps one row per
    /// account. A save also reactivates a session that ClearAsync had switched off.
    /// </summary>
    public Task SaveAsync(StoredProviderSession session, CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.ProviderSession SET ProtectedAccessToken = @Access, ProtectedRefreshToken = @Refresh, TokenType = @TokenType,
    Scope = @Scope, ExpiresUtc = @Expires, IsActive = 1, UpdatedUtc = SYSUTCDATETIME()
WHERE ProviderAccountId = @Account;
IF @@ROWCOUNT = 0
    INSERT dbo.ProviderSession(ProviderAccountId, ProtectedAccessToken, ProtectedRefreshToken, TokenType, Scope, ExpiresUtc, IsActive, UpdatedUtc)
    VALUES(@Account, @Access, @Refresh, @TokenType, @Scope, @Expires, 1, SYSUTCDATETIME());
""", cancellationToken,
            ("Account", DbType.Int64, session.ProviderAccountId),
            ("Access", DbType.Binary, Protect(session.AccessToken)),
            ("Refresh", DbType.Binary, Protect(session.RefreshToken)),
            ("TokenType", DbType.String, session.TokenType),
            ("Scope", DbType.String, session.Scope),
            ("Expires", DbType.DateTime2, session.ExpiresUtc));

    /// <summary>
    /// Among active sessions of enabled accounts, the most recently updated one wins. When there is
    /// none, the empty list gives null through FirstOrDefault. A token stored as NULL comes back as
    /// null, not as an empty string.
    /// </summary>
    public async Task<StoredProviderSession?> LoadActiveAsync(CancellationToken cancellationToken) =>
        (await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT TOP (1) s.ProviderAccountId, s.ProtectedAccessToken, s.ProtectedRefreshToken, s.TokenType, s.Scope, s.ExpiresUtc
FROM dbo.ProviderSession s JOIN dbo.ProviderAccount a ON a.ProviderAccountId = s.ProviderAccountId AND a.IsEnabled = 1
WHERE s.IsActive = 1
ORDER BY s.UpdatedUtc DESC;
""", r => new StoredProviderSession(
            r.Long("ProviderAccountId")!.Value,
            Unprotect(r.Bytes("ProtectedAccessToken")),
            Unprotect(r.Bytes("ProtectedRefreshToken")),
            r.Str("TokenType"),
            r.Str("Scope"),
            r.Utc("ExpiresUtc")), cancellationToken).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// The row is kept, with IsActive 0 and both tokens removed. LoadActiveAsync then no longer
    /// returns it, while a later SaveAsync updates the same row.
    /// </summary>
    public Task ClearAsync(long providerAccountId, CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.ProviderSession SET ProtectedAccessToken = NULL, ProtectedRefreshToken = NULL, IsActive = 0, UpdatedUtc = SYSUTCDATETIME()
WHERE ProviderAccountId = @Account;
""", cancellationToken, ("Account", DbType.Int64, providerAccountId));

    /// <summary>
    /// A null token stays null, so the column is written as NULL; any other text goes to the
    /// protector as its UTF-8 bytes.
    /// </summary>
    private byte[]? Protect(string? token) => token is null ? null : protector.Protect(Encoding.UTF8.GetBytes(token));

    /// <summary>
    /// This is the mirror of Protect: the unprotected bytes are decoded as UTF-8, so the pair gives
    /// back the original string.
    /// </summary>
    private string? Unprotect(byte[]? value) => value is null ? null : Encoding.UTF8.GetString(protector.Unprotect(value));
}
