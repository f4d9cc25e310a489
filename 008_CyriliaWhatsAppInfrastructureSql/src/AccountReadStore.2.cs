/*
 * Reads notification accounts and WhatsApp groups from the product database for a paged account
 * list, a single account's details and a group catalog. Each public method opens its own
 * connection through the connection factory and asks the dialect for parameter markers. It binds
 * the values through the same dialect under matching names and indices, then maps reader rows into
 * application records by column name. The list is newest-first and keyset-paged by account id. The
 * details view runs four commands in sequence on one connection and returns null when the account
 * row is absent or soft-deleted.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class AccountReadStore : IAccountReadStore
{
    /// <summary>
    /// Supplies open connections; every method disposes the connection it gets before returning.
    /// </summary>
    private readonly ISqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Produces the placeholder text placed in SQL and binds values to commands; a marker and its
    /// binding must use the same name and index to line up.
    /// </summary>
    private readonly ISqlCommandDialect _dialect;

    public AccountReadStore(
        ISqlConnectionFactory connectionFactory,
        ISqlCommandDialect dialect)
    {
        _connectionFactory =
            connectionFactory;
        _dialect = dialect;
    }

    public async Task<IReadOnlyList<AccountListItem>>
        ReadPageAsync(
            AccountPageRequest request,
            CancellationToken
                cancellationToken)
    {
        // The inclusive 1 to 500 range is checked before any connection is opened, so for example
        // a page size of 0 or 501 fails without touching the database.
        if (request.PageSize is < 1 or > 500)
        {
            throw
                new ArgumentOutOfRangeException(
                    nameof(request.PageSize));
        }

        await using var connection =
            await _connectionFactory
                .OpenAsync(
                    cancellationToken)
                .ConfigureAwait(false);

        await using var command =
            connection.CreateCommand();

        // PageSize consumes index 0 through the post-increment, so optional filters take 1, 2 and
        // 3 in the order they are added; with only Search and IsEnabled present, Search gets 1 and
        // IsEnabled gets 2, keeping indices dense.
        var parameterIndex = 0;
        var pageSizeMarker =
            _dialect.Marker(
                "PageSize",
                parameterIndex++);

        // Seeding the list with the soft-delete filter means the generated SQL always has a WHERE
        // clause, even when no optional filters apply.
        var predicates =
            new List<string>
            {
                "a.DeletedUtc IS NULL"
            };

        // Parameters are collected here and bound only after CommandText is set; each tuple
        // carries the index its marker was built with, so the binding position matches the
        // placeholder.
        var parameters =
            new List<(
                string Name,
                int Index,
                DbType DbType,
                object? Value)>();

        // Keyset cursor: because rows are ordered by NotificationAccountId descending, passing the
        // last id of the previous page returns the next older rows, for example ids below 120
        // after a page ending at 120.
        if (request.BeforeNotificationAccountId
            is { } beforeId)
        {
            // The marker uses the current index without incrementing; the increment happens in the
            // tuple below, so marker and bound parameter share one index.
            var marker =
                _dialect.Marker(
                    "BeforeId",
                    parameterIndex);

            predicates.Add(
                $"a.NotificationAccountId < {marker}");

            parameters.Add(
                (
                    "BeforeId",
                    parameterIndex++,
                    DbType.Int64,
                    beforeId
                ));
        }

        // A null, empty or whitespace-only search adds no predicate and no parameter.
        if (!string.IsNullOrWhiteSpace(
                request.Search))
        {
            var marker =
                _dialect.Marker(
                    "Search",
                    parameterIndex);

            // The same marker appears in all three LIKE tests, while only one Search parameter is
            // bound for it.
            predicates.Add($"""
                (
                    a.AccountName LIKE {marker}
                    OR a.AccountNumber LIKE {marker}
                    OR a.ExchangeAccountId LIKE {marker}
                )
                """);

            // The text is trimmed and wrapped in percent signs for a contains match, so " acme "
            // becomes "%acme%".
            parameters.Add(
                (
                    "Search",
                    parameterIndex++,
                    DbType.String,
                    "%" + request.Search.Trim() + "%"
                ));
        }

        // A null filter returns enabled and disabled accounts alike; true or false restricts to
        // that state.
        if (request.IsEnabled
            is { } enabled)
        {
            var marker =
                _dialect.Marker(
                    "IsEnabled",
                    parameterIndex);

            predicates.Add(
                $"a.IsEnabled = {marker}");

            parameters.Add(
                (
                    "IsEnabled",
                    parameterIndex++,
                    DbType.Boolean,
                    enabled
                ));
        }

        // TOP takes the bound page size. The correlated subqueries count enabled phones and
        // enabled operations. The group count needs both the link and the group to be enabled.
        // LastSentUtc is NULL for an account with no outbound messages.
        command.CommandText = $"""
            SELECT TOP ({pageSizeMarker})
                a.NotificationAccountId,
                a.ExchangeAccountId,
                a.SourceSchema,
                a.AccountNumber,
                a.AccountName,
                a.IsEnabled,
                a.AutoReplyEnabled,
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
            {(predicates.Count == 0 ? string.Empty : "WHERE " +
                string.Join(" AND ", predicates))}
            ORDER BY a.NotificationAccountId DESC;
            """;

        // Bound at index 0 to match the marker built for PageSize before any filter took an index.
        _dialect.AddParameter(
            command,
            "PageSize",
            0,
            DbType.Int32,
            request.PageSize);

        // Bound in the order the filters were added, which is also ascending index order.
        foreach (var parameter in parameters)
        {
            _dialect.AddParameter(
                command,
                parameter.Name,
                parameter.Index,
                parameter.DbType,
                parameter.Value);
        }

        var result =
            new List<AccountListItem>();

        await using var reader =
            await command.ExecuteReaderAsync(
                    cancellationToken)
                .ConfigureAwait(false);

        while (await reader.ReadAsync(
                cancellationToken)
            .ConfigureAwait(false))
        {
            // AccountNumber, AccountName and LastSentUtc are checked for DBNull so they map to
            // null; Convert.ToDateTime would throw on DBNull, and the COUNT subqueries always
            // return a number.
            result.Add(new(
                Convert.ToInt64(
                    reader[
                        "NotificationAccountId"]),
                Convert.ToString(
                    reader["ExchangeAccountId"])
                    ?? string.Empty,
                Convert.ToString(
                    reader["SourceSchema"])
                    ?? string.Empty,
                reader["AccountNumber"] is DBNull
                    ? null
                    : Convert.ToString(
                        reader["AccountNumber"]),
                reader["AccountName"] is DBNull
                    ? null
                    : Convert.ToString(
                        reader["AccountName"]),
                Convert.ToBoolean(
                    reader["IsEnabled"]),
                Convert.ToBoolean(
                    reader[
                        "AutoReplyEnabled"]),
                Convert.ToInt32(
                    reader[
                        "EnabledPhoneCount"]),
                Convert.ToInt32(
                    reader[
                        "EnabledGroupCount"]),
                Convert.ToInt32(
                    reader[
                        "EnabledOperationCount"]),
                reader["LastSentUtc"] is DBNull
                    ? null
                    : Convert.ToDateTime(
                        reader[
                            "LastSentUtc"])));
        }

        // An empty list is returned when no account matches the filters or the cursor is past the
        // oldest id.
        return result;
    }

    public async Task<AccountDetails?>
        ReadDetailsAsync(
            long notificationAccountId,
            CancellationToken
                cancellationToken)
    {
        // Ids of zero or below are rejected before a connection is opened.
        if (notificationAccountId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(notificationAccountId));
        }

        await using var connection =
            await _connectionFactory
                .OpenAsync(
                    cancellationToken)
                .ConfigureAwait(false);

        // Declared outside the command block so the header outlives disposal of the first command
        // and its reader.
        AccountHeader? header;

        // Each query sits in its own using block so its reader is disposed before the next command
        // runs on the same connection, keeping only one reader open at a time.
        await using (var command =
            connection.CreateCommand())
        {
            // A fresh command starts numbering again, so the single account parameter uses index 0
            // in each of the four queries.
            var accountMarker =
                _dialect.Marker(
                    "AccountId",
                    0);

            command.CommandText = $"""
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
                    RowVer
                FROM dbo.NotificationAccount
                WHERE NotificationAccountId = {accountMarker} AND DeletedUtc IS NULL;
                """;

            _dialect.AddParameter(
                command,
                "AccountId",
                0,
                DbType.Int64,
                notificationAccountId);

            await using var reader =
                await command.ExecuteReaderAsync(
                        cancellationToken)
                    .ConfigureAwait(false);

            // No row means the id is unknown or soft-deleted; null is returned and the phone,
            // operation and group queries never run.
            if (!await reader.ReadAsync(
                    cancellationToken)
                .ConfigureAwait(false))
            {
                return null;
            }

            // RowVer is cast directly to a byte array, which requires a non-null value in that
            // column.
            header = new(
                Convert.ToInt64(
                    reader[
                        "NotificationAccountId"]),
                Convert.ToString(
                    reader[
                        "ExchangeAccountId"])
                    ?? string.Empty,
                Convert.ToString(
                    reader[
                        "SourceIdentity"])
                    ?? string.Empty,
                Convert.ToString(
                    reader[
                        "SourceSchema"])
                    ?? string.Empty,
                Convert.ToString(
                    reader[
                        "SourceAccountKey"])
                    ?? string.Empty,
                reader["AccountNumber"]
                    is DBNull
                    ? null
                    : Convert.ToString(
                        reader[
                            "AccountNumber"]),
                reader["AccountName"]
                    is DBNull
                    ? null
                    : Convert.ToString(
                        reader[
                            "AccountName"]),
                Convert.ToBoolean(
                    reader[
                        "IsEnabled"]),
                Convert.ToBoolean(
                    reader[
                        "AutoReplyEnabled"]),
                Convert.ToDateTime(
                    reader[
                        "CreatedUtc"]),
                (byte[])reader[
                    "RowVer"]);
        }

        var phones =
            new List<AccountPhoneItem>();

        // Unlike the list counts, this returns every phone of the account, enabled or not, with
        // the primary phone first and then by id.
        await using (var command =
            connection.CreateCommand())
        {
            var accountMarker =
                _dialect.Marker(
                    "AccountId",
                    0);

            // The result is sorted with primary phones first and then by ascending AccountPhoneId.
            command.CommandText = $"""
                SELECT AccountPhoneId, OriginalPhone, NormalizedPhone,
                       IsPrimary, IsEnabled, IsSelected, RowVer
                FROM dbo.AccountPhone
                WHERE NotificationAccountId = {accountMarker}
                ORDER BY IsPrimary DESC, AccountPhoneId;
                """;

            _dialect.AddParameter(
                command,
                "AccountId",
                0,
                DbType.Int64,
                notificationAccountId);

            await using var reader =
                await command.ExecuteReaderAsync(
                        cancellationToken)
                    .ConfigureAwait(false);

            while (await reader.ReadAsync(
                    cancellationToken)
                .ConfigureAwait(false))
            {
                phones.Add(new(
                    Convert.ToInt64(
                        reader[
                            "AccountPhoneId"]),
                    Convert.ToString(
                        reader[
                            "OriginalPhone"])
                        ?? string.Empty,
                    Convert.ToString(
                        reader[
                            "NormalizedPhone"])
                        ?? string.Empty,
                    Convert.ToBoolean(
                        reader[
                            "IsPrimary"]),
                    Convert.ToBoolean(
                        reader[
                            "IsEnabled"]),
                    Convert.ToBoolean(
                        reader[
                            "IsSelected"]),
                    (byte[])reader[
                        "RowVer"]));
            }
        }

        // All operation settings are returned regardless of IsEnabled.
        var operations =
            new List<AccountOperationItem>();

        await using (var command =
            connection.CreateCommand())
        {
            var accountMarker =
                _dialect.Marker(
                    "AccountId",
                    0);

            // The settings are sorted by OperationCode.
            command.CommandText = $"""
                SELECT AccountOperationSettingId, OperationCode, IsEnabled,
                       ShowBalance, PhoneSelectionMode, DestinationPolicy,
                       ContentMode, RenderFormat, RowVer
                FROM dbo.AccountOperationSetting
                WHERE NotificationAccountId = {accountMarker}
                ORDER BY OperationCode;
                """;

            _dialect.AddParameter(
                command,
                "AccountId",
                0,
                DbType.Int64,
                notificationAccountId);

            await using var reader =
                await command.ExecuteReaderAsync(
                        cancellationToken)
                    .ConfigureAwait(false);

            while (await reader.ReadAsync(
                    cancellationToken)
                .ConfigureAwait(false))
            {
                // The three mode columns are read as bytes; RenderFormat is the only nullable one
                // and maps to null on DBNull.
                operations.Add(new(
                    Convert.ToInt64(
                        reader[
                            "AccountOperationSettingId"]),
                    Convert.ToString(
                        reader[
                            "OperationCode"])
                        ?? string.Empty,
                    Convert.ToBoolean(
                        reader[
                            "IsEnabled"]),
                    Convert.ToBoolean(
                        reader[
                            "ShowBalance"]),
                    Convert.ToByte(
                        reader[
                            "PhoneSelectionMode"]),
                    Convert.ToByte(
                        reader[
                            "DestinationPolicy"]),
                    Convert.ToByte(
                        reader[
                            "ContentMode"]),
                    reader["RenderFormat"]
                        is DBNull
                        ? null
                        : Convert.ToByte(
                            reader[
                                "RenderFormat"]),
                    (byte[])reader[
                        "RowVer"]));
            }
        }

        // The group list is filled from the link table joined to the group table.
        var groups =
            new List<AccountGroupItem>();

        await using (var command =
            connection.CreateCommand())
        {
            var accountMarker =
                _dialect.Marker(
                    "AccountId",
                    0);

            // The inner join drops links whose group row does not exist; the link and group
            // enabled flags come back separately under aliases rather than combined as in the list
            // count.
            command.CommandText = $"""
                SELECT gl.AccountGroupLinkId, g.WhatsAppGroupId,
                       g.ProviderGroupId, g.GroupName,
                       gl.IsEnabled AS LinkEnabled,
                       g.IsEnabled AS GroupEnabled,
                       gl.RowVer
                FROM dbo.AccountGroupLink gl
                INNER JOIN dbo.WhatsAppGroup g
                    ON g.WhatsAppGroupId = gl.WhatsAppGroupId
                WHERE gl.NotificationAccountId = {accountMarker}
                ORDER BY g.GroupName;
                """;

            _dialect.AddParameter(
                command,
                "AccountId",
                0,
                DbType.Int64,
                notificationAccountId);

            await using var reader =
                await command.ExecuteReaderAsync(
                        cancellationToken)
                    .ConfigureAwait(false);

            while (await reader.ReadAsync(
                    cancellationToken)
                .ConfigureAwait(false))
            {
                groups.Add(new(
                    Convert.ToInt64(
                        reader[
                            "AccountGroupLinkId"]),
                    Convert.ToInt64(
                        reader[
                            "WhatsAppGroupId"]),
                    Convert.ToString(
                        reader[
                            "ProviderGroupId"])
                        ?? string.Empty,
                    Convert.ToString(
                        reader[
                            "GroupName"])
                        ?? string.Empty,
                    Convert.ToBoolean(
                        reader[
                            "LinkEnabled"]),
                    Convert.ToBoolean(
                        reader[
                            "GroupEnabled"]),
                    (byte[])reader[
                        "RowVer"]));
            }
        }

        // Header is assigned here because the only path that leaves it unset returns null earlier;
        // the three child lists may be empty.
        return new(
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
            groups);
    }

    /// <summary>
    /// Returns every group, enabled or not, with no parameters; enabled groups come first, then by
    /// name, with the id as a tiebreaker so equal names keep a stable order.
    /// </summary>
    public async Task<IReadOnlyList<WhatsAppGroupCatalogItem>>
        ReadGroupCatalogAsync(
            CancellationToken
                cancellationToken)
    {
        await using var connection =
            await _connectionFactory
                .OpenAsync(
                    cancellationToken)
                .ConfigureAwait(false);

        await using var command =
            connection.CreateCommand();

        // IsEnabled DESC puts true before false, then the rows sort by GroupName and
        // WhatsAppGroupId.
        command.CommandText = """
            SELECT WhatsAppGroupId, ProviderGroupId, GroupName, IsEnabled
            FROM dbo.WhatsAppGroup
            ORDER BY IsEnabled DESC, GroupName, WhatsAppGroupId;
            """;

        var result =
            new List<
                WhatsAppGroupCatalogItem>();

        await using var reader =
            await command.ExecuteReaderAsync(
                    cancellationToken)
                .ConfigureAwait(false);

        while (await reader.ReadAsync(
                cancellationToken)
            .ConfigureAwait(false))
        {
            result.Add(new(
                Convert.ToInt64(
                    reader[
                        "WhatsAppGroupId"]),
                Convert.ToString(
                    reader[
                        "ProviderGroupId"])
                    ?? string.Empty,
                Convert.ToString(
                    reader[
                        "GroupName"])
                    ?? string.Empty,
                Convert.ToBoolean(
                    reader[
                        "IsEnabled"])));
        }

        return result;
    }

    /// <summary>
    /// Carries the header row's values from the first query until the final AccountDetails is
    /// assembled after the child queries.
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
        byte[] RowVersion);
}
