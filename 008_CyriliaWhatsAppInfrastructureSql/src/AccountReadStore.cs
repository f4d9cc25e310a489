/*
 * Reads notification accounts from SQL Server for three purposes: a paged list, a single-account
 * detail view and a group catalog. Results come back as application-layer records. Each public
 * method opens its own connection through the injected factory and builds parameterised SQL, with
 * markers and parameter binding supplied by the dialect. Reader rows are mapped by column name.
 * The paged list assembles its WHERE clause from optional filters and pages by keyset on
 * descending account id. The detail read runs four queries in sequence on one connection and
 * combines the header, phones, operations and groups. Both account queries embed the same computed
 * SourceReviewRequired flag.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using System.Data;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// State is limited to the two injected collaborators, and every public method opens and disposes
/// its own connection rather than keeping one open between calls.
/// </summary>
public sealed class AccountReadStore : IAccountReadStore
{
    /// <summary>
    /// Evaluates to 1 only when the account has a binding revision above 0 and no history row for
    /// that exact revision is marked source-verified. Revision 0 always gives 0. Example: revision
    /// 3 with verified history only at revision 2 gives 1. The subquery refers to the outer alias
    /// a, so any query embedding it must alias dbo.NotificationAccount as a.
    /// </summary>
    private const string SourceReviewRequiredSql =
        """
        CASE WHEN a.BindingRevision > 0 AND NOT EXISTS (
            SELECT 1 FROM dbo.AccountBindingHistory h
            WHERE h.AccountId = a.NotificationAccountId AND h.BindingRevision = a.BindingRevision
                AND h.IsSourceVerified = 1)
        THEN 1 ELSE 0 END
        """;

    /// <summary>
    /// Source of a fresh open connection for each method call; the calling method owns the
    /// connection and disposes it.
    /// </summary>
    private readonly ISqlConnectionFactory connectionFactory;
    /// <summary>
    /// Produces marker text and binds parameters, so the SQL in this class carries no
    /// provider-specific marker syntax of its own.
    /// </summary>
    private readonly ISqlCommandDialect dialect;
    public AccountReadStore(
        ISqlConnectionFactory connectionFactory,
        ISqlCommandDialect dialect)
    {
        this.connectionFactory = connectionFactory;
        this.dialect = dialect;
    }

    /// <summary>
    /// Returns up to PageSize accounts, highest id first, using keyset paging. To fetch the next
    /// page, pass the smallest id of the previous page as BeforeNotificationAccountId. Example: a
    /// page of 50 ending at id 1201 is followed by a request with BeforeNotificationAccountId 1201,
    /// which adds a less-than predicate and returns ids from 1200 down.
    /// </summary>
    public async Task<IReadOnlyList<AccountListItem>> ReadPageAsync(
        AccountPageRequest request,
        CancellationToken cancellationToken)
    {
        // The accepted range is 1 to 500 inclusive; a value of 0 or 501 throws before any
        // connection is opened.
        if (request.PageSize is < 1 or > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(request.PageSize));
        }

        // A null id does not match this pattern and means no exact-id filter; a supplied id must
        // be positive.
        if (request.NotificationAccountId is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request.NotificationAccountId));
        }

        using var connection = await connectionFactory
            .OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        using var command = connection.CreateCommand();
        // Counts marker ordinals. PageSize takes 0 and each optional filter takes the next value,
        // so ordinals rise in the same order as the markers appear in the finished SQL text.
        var counter = 0;
        var pageSize = dialect.Marker("PageSize", counter++);
        // Rejects integers cast to AccountVisibility that are not declared members, so an unknown
        // value cannot fall into the non-deleted branch below.
        if (!Enum.IsDefined(typeof(AccountVisibility), request.Visibility))
            throw new ArgumentOutOfRangeException(nameof(request.Visibility));
        // Every entry is joined with AND into the WHERE clause; when the list is empty the clause
        // is left out entirely.
        var predicates = new List<string>();
        // All adds no filter and Deleted keeps only soft-deleted rows. Every other defined value
        // keeps only rows whose DeletedUtc is NULL.
        if (request.Visibility != AccountVisibility.All)
            predicates.Add(request.Visibility
                == AccountVisibility.Deleted
                ? "a.DeletedUtc IS NOT NULL"
                : "a.DeletedUtc IS NULL");
        // Holds the filter parameters only. PageSize is bound on its own ahead of these.
        var parameters = new List<(
            string Name,
            int Ordinal,
            DbType Type,
            object? Value)>();
        // Example of ordinals: with BeforeId and IsEnabled set but no search, PageSize gets 0,
        // BeforeId 1 and IsEnabled 2.
        if (request.BeforeNotificationAccountId is { } beforeId)
        {
            var marker = dialect.Marker("BeforeId", counter);
            predicates.Add(
                $"a.NotificationAccountId < {marker}");
            parameters.Add(("BeforeId", counter++,
                DbType.Int64, beforeId));
        }
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // Wraps the trimmed term in % so it matches anywhere in the column; for instance, "
            // ab " becomes "%ab%". An empty or whitespace-only search adds no filter at all.
            var search = "%" + request.Search.Trim() + "%";
            var searchParts = new List<string>();
            // The same pattern is bound three times under distinct names and ordinals, so each
            // LIKE has its own marker and no marker appears twice in the text.
            var searchName = dialect.Marker(
                "SearchName", counter);
            parameters.Add(("SearchName", counter++,
                DbType.String, search));
            var searchNumber = dialect.Marker(
                "SearchNumber", counter);
            parameters.Add(("SearchNumber", counter++,
                DbType.String, search));
            var searchExchangeId = dialect.Marker(
                "SearchExchange", counter);
            parameters.Add(("SearchExchange", counter++,
                DbType.String, search));
            // The three LIKE tests are parenthesised so their ORs stay grouped when this predicate
            // is joined to the others with AND.
            predicates.Add(
                $"""
                (
                    a.AccountName LIKE {searchName}
                    OR a.AccountNumber LIKE {searchNumber}
                    OR a.ExchangeAccountId LIKE {searchExchangeId}
                )
                """);
        }
        // A null value returns both enabled and disabled accounts.
        if (request.IsEnabled is { } enabled)
        {
            var marker = dialect.Marker("IsEnabled", counter);
            predicates.Add($"a.IsEnabled = {marker}");
            parameters.Add(("IsEnabled", counter++,
                DbType.Boolean, enabled));
        }
        // Combined with the other predicates, so an exact id that visibility, search, IsEnabled or
        // BeforeId excludes yields an empty list.
        if (request.NotificationAccountId is { } exactId)
        {
            var marker = dialect.Marker(
                "ExactAccountId", counter);
            predicates.Add(
                $"a.NotificationAccountId = {marker}");
            parameters.Add(
                ("ExactAccountId", counter++,
                 DbType.Int64, exactId));
        }

        // Embedded in the select list. The FROM clause below keeps the alias a that this fragment
        // depends on.
        var sourceReviewRequiredSql = SourceReviewRequiredSql;
        // The correlated subqueries count only enabled phones, enabled operation settings, and
        // group links where both the link and the group are enabled. LastSentUtc is NULL when the
        // account has no outbound messages. The descending id order must stay in step with the
        // less-than comparison used for BeforeId, or pages would skip or repeat rows.
        command.CommandText =
            $"""
            SELECT TOP ({pageSize})
                a.NotificationAccountId,
                a.ExchangeAccountId,
                a.SourceSchema,
                a.AccountNumber,
                a.AccountName,
                a.IsEnabled,
                a.AutoReplyEnabled,
                a.DeletedUtc,
                a.RowVer,
                {sourceReviewRequiredSql} AS SourceReviewRequired,
                (
                    SELECT COUNT(*)
                    FROM dbo.AccountPhone p
                    WHERE p.NotificationAccountId = a.NotificationAccountId
                      AND p.IsEnabled = 1
                ) AS EnabledPhoneCount,
                (
                    SELECT COUNT(*)
                    FROM dbo.AccountGroupLink gl
                    INNER JOIN dbo.WhatsAppGroup g
                        ON g.WhatsAppGroupId = gl.WhatsAppGroupId
                    WHERE gl.NotificationAccountId = a.NotificationAccountId
                      AND gl.IsEnabled = 1
                      AND g.IsEnabled = 1
                ) AS EnabledGroupCount,
                (
                    SELECT COUNT(*)
                    FROM dbo.AccountOperationSetting os
                    WHERE os.NotificationAccountId = a.NotificationAccountId
                      AND os.IsEnabled = 1
                ) AS EnabledOperationCount,
                (
                    SELECT MAX(m.SentUtc)
                    FROM dbo.OutboundMessage m
                    WHERE m.NotificationAccountId = a.NotificationAccountId
                ) AS LastSentUtc
            FROM dbo.NotificationAccount a
            {(predicates.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", predicates))}
            ORDER BY a.NotificationAccountId DESC;
            """;

        // Uses ordinal 0 to match the first marker created, and is bound before the filter
        // parameters so binding order follows ordinal order.
        dialect.AddParameter(
            command,
            "PageSize",
            0,
            DbType.Int32,
            request.PageSize);

        foreach (var parameter in parameters)
        {
            dialect.AddParameter(
                command,
                parameter.Name,
                parameter.Ordinal,
                parameter.Type,
                parameter.Value);
        }

        // Stays empty when nothing matches. A result shorter than PageSize means no further rows
        // matched at query time.
        var result = new List<AccountListItem>();

        using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        while (await reader
            .ReadAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            // Nullable number, name and timestamp columns become null, while ExchangeAccountId and
            // SourceSchema fall back to an empty string. RowVer is expected to be non-null because
            // it is cast straight to byte[].
            result.Add(new AccountListItem(
                Convert.ToInt64(reader["NotificationAccountId"]),
                Convert.ToString(
                    reader["ExchangeAccountId"]) ?? string.Empty,
                Convert.ToString(
                    reader["SourceSchema"]) ?? string.Empty,
                reader["AccountNumber"] is DBNull
                    ? null
                    : Convert.ToString(reader["AccountNumber"]),
                reader["AccountName"] is DBNull
                    ? null
                    : Convert.ToString(reader["AccountName"]),
                Convert.ToBoolean(reader["IsEnabled"]),
                Convert.ToBoolean(
                    reader["AutoReplyEnabled"]),
                Convert.ToInt32(
                    reader["EnabledPhoneCount"]),
                Convert.ToInt32(
                    reader["EnabledGroupCount"]),
                Convert.ToInt32(
                    reader["EnabledOperationCount"]),
                reader["LastSentUtc"] is DBNull
                    ? null
                    : Convert.ToDateTime(reader["LastSentUtc"]))
                {
                    DeletedUtc = reader["DeletedUtc"]
                        is DBNull ? null : Convert.ToDateTime(
                            reader["DeletedUtc"]),
                    RowVersion = (byte[])reader["RowVer"],
                    SourceReviewRequired = Convert.ToBoolean(
                        reader["SourceReviewRequired"])
                });
        }

        return result;
    }

    /// <summary>
    /// Returns null when the id has no row or the row is soft-deleted. Otherwise it loads the
    /// header, then the phones, operation settings and group links, using four sequential commands
    /// on one connection. Each reader is disposed at the end of its using block before the next
    /// command runs, as a SQL Server connection without multiple active result sets requires.
    /// </summary>
    public async Task<AccountDetails?> ReadDetailsAsync(
        long notificationAccountId,
        CancellationToken cancellationToken)
    {
        // Non-positive ids are rejected before a connection is opened.
        if (notificationAccountId <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(notificationAccountId));

        // Not declared with using; the finally block below disposes it on every exit, including
        // the early null return and any exception.
        var connection = await connectionFactory
            .OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
        // Assigned inside the block so the header reader is closed before the child queries start
        // on the same connection.
        AccountHeader header;
        using (var headerCommand = connection.CreateCommand())
        {
            // Each command in this method carries only this one parameter, so reusing the name
            // AccountId with ordinal 0 in every command is consistent.
            var accountMarker = dialect.Marker("AccountId", 0);
            var sourceReviewRequiredSql = SourceReviewRequiredSql;
            headerCommand.CommandText =
                $"""
                SELECT TOP (1)
                    NotificationAccountId,
                    ExchangeAccountId,
                    SourceIdentity,
                    SourceSchema,
                    SourceAccountKey,
                    AccountNumber,
                    AccountName,
                    IsEnabled,
                    AutoReplyEnabled,
                    CreatedUtc,
                    RowVer, BindingRevision,
                    {sourceReviewRequiredSql} AS SourceReviewRequired
                FROM dbo.NotificationAccount a
                WHERE NotificationAccountId = {accountMarker} AND DeletedUtc IS NULL;
                """;
            dialect.AddParameter(headerCommand, "AccountId", 0, DbType.Int64, notificationAccountId);

            using var headerReader = await headerCommand
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);

            if (!await headerReader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                // Leaves before any child query runs; the finally block still disposes the
                // connection.
                return null;
            }

            header = new AccountHeader(
                Convert.ToInt64(
                    headerReader["NotificationAccountId"]),
                Convert.ToString(
                    headerReader["ExchangeAccountId"]) ?? string.Empty,
                Convert.ToString(
                    headerReader["SourceIdentity"]) ?? string.Empty,
                Convert.ToString(
                    headerReader["SourceSchema"]) ?? string.Empty,
                Convert.ToString(
                    headerReader["SourceAccountKey"]) ?? string.Empty,
                headerReader["AccountNumber"] is DBNull
                    ? null
                    : Convert.ToString(
                        headerReader["AccountNumber"]),
                headerReader["AccountName"] is DBNull
                    ? null
                    : Convert.ToString(
                        headerReader["AccountName"]),
                Convert.ToBoolean(headerReader["IsEnabled"]),
                Convert.ToBoolean(
                    headerReader["AutoReplyEnabled"]),
                Convert.ToDateTime(
                    headerReader["CreatedUtc"]),
                (byte[])headerReader["RowVer"],
                Convert.ToInt64(
                    headerReader["BindingRevision"]),
                Convert.ToBoolean(
                    headerReader["SourceReviewRequired"]));
        }

        // The child queries do not check whether the account is deleted, because the header query
        // has already required DeletedUtc to be NULL.
        var phones = new List<AccountPhoneItem>();

        using (var phoneCommand = connection.CreateCommand())
        {
            var phoneAccountMarker = dialect.Marker(
                "AccountId", 0);
            // Primary phones sort first, then by id, which gives a stable order.
            phoneCommand.CommandText =
                "SELECT AccountPhoneId, OriginalPhone, NormalizedPhone,\r\n       IsPrimary, IsEnabled, IsSelected, RowVer\r\nFROM dbo.AccountPhone\r\nWHERE NotificationAccountId = "
                + phoneAccountMarker
                + "\r\nORDER BY IsPrimary DESC, AccountPhoneId;";
            dialect.AddParameter(
                phoneCommand,
                "AccountId",
                0,
                DbType.Int64,
                notificationAccountId);

            using var phoneReader = await phoneCommand
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);

            while (await phoneReader
                .ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                phones.Add(new AccountPhoneItem(
                    Convert.ToInt64(
                        phoneReader["AccountPhoneId"]),
                    Convert.ToString(
                        phoneReader["OriginalPhone"]) ?? string.Empty,
                    Convert.ToString(
                        phoneReader["NormalizedPhone"]) ?? string.Empty,
                    Convert.ToBoolean(phoneReader["IsPrimary"]),
                    Convert.ToBoolean(phoneReader["IsEnabled"]),
                    Convert.ToBoolean(phoneReader["IsSelected"]),
                    (byte[])phoneReader["RowVer"]));
            }
        }

        var operations = new List<AccountOperationItem>();
        // Operation settings are split by DeletedUtc here rather than filtered in SQL, so
        // soft-deleted settings still reach the caller in a separate list.
        var deletedOperations =
            new List<AccountOperationItem>();

        using (var operationCommand = connection.CreateCommand())
        {
            var operationAccountMarker = dialect.Marker(
                "AccountId", 0);
            operationCommand.CommandText =
                "SELECT AccountOperationSettingId, OperationCode, IsEnabled,\r\n       ShowBalance, PhoneSelectionMode, DestinationPolicy,\r\n       ContentMode, RenderFormat, RowVer, DeletedUtc\r\nFROM dbo.AccountOperationSetting\r\nWHERE NotificationAccountId = "
                + operationAccountMarker
                + "\r\nORDER BY OperationCode;";
            dialect.AddParameter(
                operationCommand,
                "AccountId",
                0,
                DbType.Int64,
                notificationAccountId);

            using var operationReader = await operationCommand
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);

            while (await operationReader
                .ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                // A NULL DeletedUtc marks an active setting; any timestamp sends the row to the
                // deleted list.
                var target =
                    operationReader["DeletedUtc"] is DBNull
                        ? operations
                        : deletedOperations;
                // PhoneSelectionMode, DestinationPolicy and ContentMode are read as bytes.
                // RenderFormat is the only one that may be NULL, in which case it maps to null.
                target.Add(new AccountOperationItem(
                    Convert.ToInt64(
                        operationReader[
                            "AccountOperationSettingId"]),
                    Convert.ToString(
                        operationReader[
                            "OperationCode"]) ?? string.Empty,
                    Convert.ToBoolean(
                        operationReader["IsEnabled"]),
                    Convert.ToBoolean(
                        operationReader["ShowBalance"]),
                    Convert.ToByte(
                        operationReader[
                            "PhoneSelectionMode"]),
                    Convert.ToByte(
                        operationReader[
                            "DestinationPolicy"]),
                    Convert.ToByte(
                        operationReader["ContentMode"]),
                    operationReader["RenderFormat"] is DBNull
                        ? null
                        : Convert.ToByte(
                            operationReader[
                                "RenderFormat"]),
                    (byte[])operationReader["RowVer"]));
            }
        }

        var groups = new List<AccountGroupItem>();

        using (var groupCommand = connection.CreateCommand())
        {
            var groupAccountMarker = dialect.Marker(
                "AccountId", 0);
            // Includes disabled links and disabled groups and reports the two flags separately,
            // unlike the page query's count, which requires both to be enabled. Rows are sorted by
            // group name.
            groupCommand.CommandText =
                "SELECT gl.AccountGroupLinkId, g.WhatsAppGroupId,\r\n       g.ProviderGroupId, g.GroupName,\r\n       gl.IsEnabled AS LinkEnabled,\r\n       g.IsEnabled AS GroupEnabled,\r\n       gl.RowVer\r\nFROM dbo.AccountGroupLink gl\r\nINNER JOIN dbo.WhatsAppGroup g\r\n    ON g.WhatsAppGroupId = gl.WhatsAppGroupId\r\nWHERE gl.NotificationAccountId = "
                + groupAccountMarker
                + "\r\nORDER BY g.GroupName;";
            dialect.AddParameter(
                groupCommand,
                "AccountId",
                0,
                DbType.Int64,
                notificationAccountId);

            using var groupReader = await groupCommand
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);

            while (await groupReader
                .ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                groups.Add(new AccountGroupItem(
                    Convert.ToInt64(
                        groupReader[
                            "AccountGroupLinkId"]),
                    Convert.ToInt64(
                        groupReader[
                            "WhatsAppGroupId"]),
                    Convert.ToString(
                        groupReader[
                            "ProviderGroupId"]) ?? string.Empty,
                    Convert.ToString(
                        groupReader["GroupName"]) ?? string.Empty,
                    Convert.ToBoolean(
                        groupReader["LinkEnabled"]),
                    Convert.ToBoolean(
                        groupReader["GroupEnabled"]),
                    (byte[])groupReader["RowVer"]));
            }
        }
        // Combines the header with the three child lists. Deleted operations travel in
        // DeletedOperations, separate from the active ones passed to the constructor.
        return new AccountDetails(
            header.Id,
            header.ExchangeAccountId,
            header.SourceIdentity,
            header.SourceSchema,
            header.SourceAccountKey,
            header.AccountNumber,
            header.AccountName,
            header.IsEnabled,
            header.AutoReplyEnabled,
            header.CreatedUtc,
            header.RowVersion,
            phones,
            operations,
            groups,
            header.BindingRevision)
        {
            SourceReviewRequired =
                header.SourceReviewRequired,
            DeletedOperations = deletedOperations
        };
        }
        finally
        {
            connection.Dispose();
        }
    }
    /// <summary>
    /// Lists every group regardless of account. Enabled groups come first because IsEnabled DESC
    /// puts 1 before 0, then groups sort by name, with id as a tiebreaker so equal names keep a
    /// fixed order. Returns an empty list when the table has no rows.
    /// </summary>
    public async Task<IReadOnlyList<WhatsAppGroupCatalogItem>>
        ReadGroupCatalogAsync(
            CancellationToken cancellationToken)
    {
        // Disposed by the finally block on every exit, as in the detail read.
        var connection = await connectionFactory
            .OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT WhatsAppGroupId, ProviderGroupId, GroupName, IsEnabled
            FROM dbo.WhatsAppGroup
            ORDER BY IsEnabled DESC, GroupName, WhatsAppGroupId;
            """;

        var result = new List<WhatsAppGroupCatalogItem>();

        using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        while (await reader
            .ReadAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            result.Add(new WhatsAppGroupCatalogItem(
                Convert.ToInt64(reader["WhatsAppGroupId"]),
                Convert.ToString(
                    reader[
                        "ProviderGroupId"]) ?? string.Empty,
                Convert.ToString(reader["GroupName"])
                    ?? string.Empty,
                Convert.ToBoolean(reader["IsEnabled"])));
        }
        return result;
        }
        finally
        {
            connection.Dispose();
        }
    }
    /// <summary>
    /// Carries the header row from the first query to the final assembly, so the header reader can
    /// be closed before the child queries reuse the connection.
    /// </summary>
    private sealed record AccountHeader(
        long Id,
        string ExchangeAccountId,
        string SourceIdentity,
        string SourceSchema,
        string SourceAccountKey,
        string? AccountNumber,
        string? AccountName,
        bool IsEnabled,
        bool AutoReplyEnabled,
        DateTime CreatedUtc,
        byte[] RowVersion,
        long BindingRevision,
        bool SourceReviewRequired);
}
