/*
 * Turns scheduled jobs into concrete recipient targets and reads per-account daily report data
 * from the product database. ResolveAsync handles a single phone target by normalizing it. For
 * every other target kind it loads enabled accounts, narrows them by target kind, then gathers
 * selected phones and/or enabled group links per account before deduplicating. The two report
 * readers list or count business events tied to an account's outbound messages within one UTC day.
 * Every query opens its own connection from the factory and builds placeholders through the
 * dialect, so each marker's name and position must match its AddParameter call.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Messaging;
using System.Data;
using System.Data.Common;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class SchedulerTaskDataStore : ISchedulerTargetResolver, IScheduledOperationalReportSource
{
    private readonly ISqlConnectionFactory factory;
    private readonly ISqlCommandDialect dialect;

    public SchedulerTaskDataStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    {
        this.factory = factory; this.dialect = dialect;
    }

    /// <summary>
    /// Expands configured roots into exact provider recipients and current source mapping.
    /// </summary>
    public async Task<IReadOnlyList<ScheduledTaskTarget>> ResolveAsync(ScheduledJobRecord job, CancellationToken cancellationToken)
    {
        if (job.TargetKind is ScheduledTargetKind.PhoneNumber)
        {
            string phone = NormalizePhone(job.TargetReference);
            // A direct phone target has no owning account: id, exchange id, number and work stamp
            // are null and the name is empty.
            return [new ScheduledTaskTarget(null, null, "", null, RecipientType.PrivatePhone, phone, null)];
        }
        List<AccountHead> accounts = await LoadAccountsAsync(cancellationToken).ConfigureAwait(false);
        // An unrecognized target kind yields an empty list, so the job resolves to no targets
        // rather than failing.
        accounts = job.TargetKind switch
        {
            ScheduledTargetKind.AllAccounts => accounts,
            ScheduledTargetKind.Account => accounts.Where(x => MatchesAccount(x, job.TargetReference)).ToList(),
            ScheduledTargetKind.AccountCollection => await FilterCollectionAsync(accounts, job.TargetReference, cancellationToken).ConfigureAwait(false),
            _ => new List<AccountHead>()
        };
        List<ScheduledTaskTarget> result = [];
        // Phones and groups are fetched separately per account, each on a fresh connection, so
        // PrivateAndGroup costs two queries per account.
        foreach (AccountHead account in accounts)
        {
            if (job.Destination is ScheduledDestinationKind.PrivateOnly or ScheduledDestinationKind.PrivateAndGroup)
                result.AddRange(await LoadPhonesAsync(account, cancellationToken).ConfigureAwait(false));
            if (job.Destination is ScheduledDestinationKind.GroupOnly or ScheduledDestinationKind.PrivateAndGroup)
                result.AddRange(await LoadGroupsAsync(account, cancellationToken).ConfigureAwait(false));
        }
        // The key joins the numeric recipient type with the address, compared case-insensitively,
        // and the first occurrence wins. Account order (by id) and phone order (primary first)
        // therefore decide which account's metadata a shared recipient keeps. For example, if
        // accounts 3 and 7 both select the same phone, one target remains and it carries account
        // 3.
        return result
            .GroupBy(x => $"{(byte)x.RecipientType}|{x.RecipientAddress}", StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First()).ToArray();
    }

    /// <summary>
    /// Reads the business document snapshots sent for one account on one business date.
    /// </summary>
    public async Task<IReadOnlyList<ScheduledDocumentHistoryLine>> LoadDailyDocumentsAsync(long accountId, BusinessDate date, CancellationToken cancellationToken)
    {
        await using DbConnection connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using DbCommand command = connection.CreateCommand();
        // Positions 0, 1 and 2 here must line up with the AddParameter calls below for dialects
        // that bind by position.
        string account = dialect.Marker("Account", 0), start = dialect.Marker("Start", 1), end = dialect.Marker("End", 2);
        command.CommandText = $"""
            SELECT DISTINCT e.EventType,e.SourcePrimaryId,e.CreatedUtc,s.PayloadText
            FROM dbo.OutboundMessage m
            INNER JOIN dbo.BusinessEvent e ON e.BusinessEventId=m.BusinessEventId
            INNER JOIN dbo.BusinessDocumentSnapshot s ON s.BusinessDocumentSnapshotId=e.BusinessDocumentSnapshotId
            WHERE m.NotificationAccountId={account} AND e.CreatedUtc>={start} AND e.CreatedUtc<{end}
            ORDER BY e.CreatedUtc,e.SourcePrimaryId;
            """;
        // The window runs from the business date's UTC midnight up to, but not including, the next
        // midnight. DISTINCT is needed because an event joined to several outbound messages would
        // otherwise repeat.
        var start0 = date.ToDateTime(TimeOfDay.MinValue, DateTimeKind.Utc);
        dialect.AddParameter(command, "Account", 0, DbType.Int64, accountId);
        dialect.AddParameter(command, "Start", 1, DbType.DateTime2, start0);
        dialect.AddParameter(command, "End", 2, DbType.DateTime2, start0.AddDays(1));
        List<ScheduledDocumentHistoryLine> result = [];
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(new(Convert.ToString(reader["EventType"]) ?? "", Convert.ToString(reader["SourcePrimaryId"]) ?? "",
                DateTime.SpecifyKind(Convert.ToDateTime(reader["CreatedUtc"]), DateTimeKind.Utc), Convert.ToString(reader["PayloadText"]) ?? ""));
        return result;
    }

    /// <summary>
    /// Distinct outgoing-transfer business events for the scheduled account/date.
    /// </summary>
    public async Task<int> ReadOutgoingTransferCountAsync(long accountId, BusinessDate date, CancellationToken cancellationToken)
    {
        await using DbConnection connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using DbCommand command = connection.CreateCommand();
        string account = dialect.Marker("Account", 0), start = dialect.Marker("Start", 1), end = dialect.Marker("End", 2);
        // Matches the exact event type or any dotted subtype. COUNT DISTINCT keeps an event sent
        // to several recipients from counting more than once.
        command.CommandText = $"""
            SELECT COUNT(DISTINCT e.BusinessEventId)
            FROM dbo.OutboundMessage m INNER JOIN dbo.BusinessEvent e ON e.BusinessEventId=m.BusinessEventId
            WHERE m.NotificationAccountId={account} AND e.CreatedUtc>={start} AND e.CreatedUtc<{end}
              AND (e.EventType=N'TransferDelivering' OR e.EventType LIKE N'TransferDelivering.%');
            """;
        var start0 = date.ToDateTime(TimeOfDay.MinValue, DateTimeKind.Utc);
        dialect.AddParameter(command, "Account", 0, DbType.Int64, accountId);
        dialect.AddParameter(command, "Start", 1, DbType.DateTime2, start0);
        dialect.AddParameter(command, "End", 2, DbType.DateTime2, start0.AddDays(1));
        // COUNT always returns one row, so the scalar is never absent for a successful query.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    private async Task<List<AccountHead>> LoadAccountsAsync(CancellationToken cancellationToken)
    {
        await using DbConnection connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using DbCommand command = connection.CreateCommand();
        // Only enabled, non-deleted accounts are loaded, ordered by id. Columns 2 and 3 are
        // wrapped in ISNULL and read by position, while columns 5 to 7 are read with GetString and
        // must not be NULL.
        command.CommandText = "SELECT NotificationAccountId,ExchangeAccountId,ISNULL(AccountNumber,N''),ISNULL(AccountName,N''),BindingRevision,SourceIdentity,SourceSchema,SourceAccountKey FROM dbo.NotificationAccount WHERE IsEnabled=1 AND DeletedUtc IS NULL ORDER BY NotificationAccountId;";
        List<AccountHead> list = [];
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string exchangeText = Convert.ToString(reader["ExchangeAccountId"]) ?? "";
            // ExchangeAccountId is kept both as text and as a parsed number. A non-numeric value
            // gives a null ExchangeId but can still be matched as text by MatchesAccount.
            list.Add(new(Convert.ToInt64(reader["NotificationAccountId"]), long.TryParse(exchangeText, out long exchangeId) ? exchangeId : null,
                exchangeText, Convert.ToString(reader[2]) ?? "", Convert.ToString(reader[3]) ?? "",
                new AccountWorkStamp(new AccountBindingStamp(Convert.ToInt64(reader[0]), Convert.ToInt64(reader[4]),
                reader.GetString(5), reader.GetString(6), reader.GetString(7)), null, null)));
        }
        return list;
    }

    private async Task<List<AccountHead>> FilterCollectionAsync(List<AccountHead> accounts, string reference, CancellationToken cancellationToken)
    {
        // A non-numeric collection reference returns no accounts without touching the database.
        if (!long.TryParse(reference, out long id)) return [];
        await using DbConnection connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using DbCommand command = connection.CreateCommand();
        string param = dialect.Marker("Id", 0);
        // The join on an enabled collection means a disabled collection produces no member rows.
        command.CommandText = $"SELECT NotificationAccountId FROM dbo.SchedulerAccountCollectionMember m INNER JOIN dbo.SchedulerAccountCollection c ON c.SchedulerAccountCollectionId=m.SchedulerAccountCollectionId WHERE m.SchedulerAccountCollectionId={param} AND c.IsEnabled=1;";
        dialect.AddParameter(command, "Id", 0, DbType.Int64, id);
        HashSet<long> ids = new();
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) ids.Add(Convert.ToInt64(reader[0]));
        // Members are intersected with the already-loaded enabled accounts, so disabled or deleted
        // members drop out and account-id order is preserved.
        return accounts.Where(x => ids.Contains(x.Id)).ToList();
    }

    private async Task<IReadOnlyList<ScheduledTaskTarget>> LoadPhonesAsync(AccountHead a, CancellationToken cancellationToken)
    {
        await using DbConnection connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using DbCommand command = connection.CreateCommand();
        string p = dialect.Marker("Id", 0);
        // Only enabled phones marked as selected are returned, with the primary phone first.
        command.CommandText = $"SELECT NormalizedPhone FROM dbo.AccountPhone WHERE NotificationAccountId={p} AND IsEnabled=1 AND IsSelected=1 ORDER BY IsPrimary DESC,AccountPhoneId;";
        dialect.AddParameter(command, "Id", 0, DbType.Int64, a.Id);
        List<ScheduledTaskTarget> list = [];
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string value = Convert.ToString(reader[0])!;
            // Blank phone values are skipped rather than producing empty recipients.
            if (!string.IsNullOrWhiteSpace(value)) list.Add(new(a.Id, a.ExchangeId, a.Name, a.Number, RecipientType.PrivatePhone, value, a.WorkStamp));
        }
        return list;
    }

    private async Task<IReadOnlyList<ScheduledTaskTarget>> LoadGroupsAsync(AccountHead a, CancellationToken cancellationToken)
    {
        await using DbConnection connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using DbCommand command = connection.CreateCommand();
        string p = dialect.Marker("Id", 0);
        // A group is used only when both the account link and the group itself are enabled.
        command.CommandText = $"SELECT g.ProviderGroupId FROM dbo.AccountGroupLink l INNER JOIN dbo.WhatsAppGroup g ON g.WhatsAppGroupId=l.WhatsAppGroupId WHERE l.NotificationAccountId={p} AND l.IsEnabled=1 AND g.IsEnabled=1 ORDER BY g.WhatsAppGroupId;";
        dialect.AddParameter(command, "Id", 0, DbType.Int64, a.Id);
        List<ScheduledTaskTarget> list = [];
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string value = Convert.ToString(reader[0])!;
            if (!string.IsNullOrWhiteSpace(value)) list.Add(new(a.Id, a.ExchangeId, a.Name, a.Number, RecipientType.Group, value, a.WorkStamp));
        }
        return list;
    }

    private static bool MatchesAccount(AccountHead x, string reference)
    {
        // A reference in local-account form matches only by id. If the id cannot be extracted,
        // nothing matches.
        if (ScheduledAccountReference.IsLocalAccount(reference))
        {
            return ScheduledAccountReference.TryGetLocalAccountId(reference, out long id) && x.Id == id;
        }
        // Other references are trimmed and compared with the id as invariant text, or
        // case-insensitively with the exchange text or the account number. For example, " 42 "
        // matches account 42.
        return !string.IsNullOrWhiteSpace(reference) && (x.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == reference.Trim()
            || x.ExchangeText.Equals(reference.Trim(), StringComparison.OrdinalIgnoreCase)
            || x.Number.Equals(reference.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizePhone(string value)
    {
        // Strips plus signs, spaces, dashes and parentheses after trimming. For example, "+1 (555)
        // 010-2030" becomes "15550102030".
        string digits = TextCompat.Replace(TextCompat.Replace(TextCompat.Replace(TextCompat.Replace(TextCompat.Replace((value ?? "").Trim(), "+", "", StringComparison.Ordinal), " ", "", StringComparison.Ordinal), "-", "", StringComparison.Ordinal), "(", "", StringComparison.Ordinal), ")", "", StringComparison.Ordinal);
        // The result must be 7 to 15 digits. Otherwise the exception fails the whole ResolveAsync
        // call instead of yielding an empty target list.
        if (digits.Length is < 7 or > 15 || !digits.All(char.IsDigit)) throw new ArgumentException("Scheduled phone target must be a valid international number.");
        return digits;
    }

    /// <summary>
    /// Number holds AccountNumber and Name holds AccountName. This order matters because
    /// ScheduledTaskTarget takes Name before Number.
    /// </summary>
    private sealed record AccountHead(long Id, long? ExchangeId, string ExchangeText, string Number, string Name, AccountWorkStamp WorkStamp);
}
