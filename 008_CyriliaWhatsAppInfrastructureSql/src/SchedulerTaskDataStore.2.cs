/*
 * Turns scheduled jobs into concrete recipient lists, and reads per-account daily report data from
 * SQL tables through an injected connection factory and command dialect. ResolveAsync either
 * returns one normalized phone target without touching the database, or loads enabled accounts,
 * narrows them by target kind, then gathers selected phones and/or enabled groups per account and
 * drops duplicate recipients. The two report readers query business events linked to outbound
 * messages for one account within a UTC day window. Every query opens and disposes its own
 * connection, so the only shared state is the two injected dependencies.
 */
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class SchedulerTaskDataStore : ISchedulerTargetResolver, IScheduledOperationalReportSource {
    private ISqlConnectionFactory connectionFactory;
    private ISqlCommandDialect commandDialect;

    public SchedulerTaskDataStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect) {
        connectionFactory = factory;
        commandDialect = dialect;
    }

    /// <summary>
    /// A Phone target yields a single recipient with no account data, and an invalid number
    /// surfaces as the ArgumentException from NormalizePhone. Every other kind starts from the full
    /// enabled account list.
    /// </summary>
    public async Task<IReadOnlyList<ScheduledTaskTarget>> ResolveAsync(ScheduledJobRecord job, CancellationToken ct) {
        if (job.TargetKind == ScheduledTargetKind.Phone)
            return new[] {
                new ScheduledTaskTarget(
                    null,
                    null,
                    "",
                    null,
                    RecipientType.PhoneNumber,
                    NormalizePhone(job.TargetReference))
            };

        var accounts = await LoadAccountsAsync(ct).ConfigureAwait(false);
        // Unknown target kinds map to an empty list, so the job resolves to no targets rather than
        // failing.
        accounts = job.TargetKind switch {
            ScheduledTargetKind.AllAccounts => accounts,
            ScheduledTargetKind.Account => [.. accounts.Where(x => MatchesAccount(x, job.TargetReference))],
            ScheduledTargetKind.Collection => await FilterCollectionAsync(
                accounts,
                job.TargetReference,
                ct).ConfigureAwait(false),
            _ => []
        };
        var result = new List<ScheduledTaskTarget>();
        // For Both, each account contributes its phones before its groups, and every lookup opens
        // a separate connection.
        foreach (var account in accounts) {
            if (job.Destination is ScheduledDestinationKind.Phone or ScheduledDestinationKind.Both)
                result.AddRange(await LoadPhonesAsync(account, ct).ConfigureAwait(false));
            if (job.Destination is ScheduledDestinationKind.Group or ScheduledDestinationKind.Both)
                result.AddRange(await LoadGroupsAsync(account, ct).ConfigureAwait(false));
        }
        // The key joins the numeric recipient type and the address, compared ignoring case, and
        // the first occurrence wins. Accounts arrive ordered by id, so a phone shared by accounts
        // 3 and 7 yields one target carrying account 3.
        return [.. result.GroupBy(
            x => ((byte)x.RecipientType) + "|" + x.RecipientAddress,
            StringComparer.OrdinalIgnoreCase).Select(x => x.First())];
    }

    public async Task<IReadOnlyList<ScheduledDocumentHistoryLine>> LoadDailyDocumentsAsync(
        long accountId,
        BusinessDate date,
        CancellationToken ct) {
        using var c = await connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        using var cmd = c.CreateCommand();
        // Each marker's name and position match the AddParameter calls below, so the dialect can
        // bind them by either.
        string a = commandDialect.Marker("Account", 0), s = commandDialect.Marker("Start", 1), e = commandDialect.Marker("End", 2);
        // DISTINCT collapses an event reached through several outbound messages into one line, and
        // the CreatedUtc range is half-open.
        cmd.CommandText = $@"SELECT DISTINCT e.EventType,e.SourcePrimaryId,e.CreatedUtc,s.PayloadText
FROM dbo.OutboundMessage m
INNER JOIN dbo.BusinessEvent e ON e.BusinessEventId=m.BusinessEventId
INNER JOIN dbo.BusinessDocumentSnapshot s ON s.BusinessDocumentSnapshotId=e.BusinessDocumentSnapshotId
WHERE m.NotificationAccountId={a} AND e.CreatedUtc>={s} AND e.CreatedUtc<{e}
ORDER BY e.CreatedUtc,e.SourcePrimaryId;";
        // The window runs from midnight UTC of the business date to the next midnight, excluded.
        // For a given date D this is [D 00:00, D+1 00:00), so an event stamped exactly at D+1
        // 00:00 belongs to the next day.
        var start = date.ToDateTime(TimeOfDay.MinValue, DateTimeKind.Utc);
        commandDialect.AddParameter(cmd, "Account", 0, System.Data.DbType.Int64, accountId);
        commandDialect.AddParameter(cmd, "Start", 1, System.Data.DbType.DateTime2, start);
        commandDialect.AddParameter(cmd, "End", 2, System.Data.DbType.DateTime2, start.AddDays(1));
        var result = new List<ScheduledDocumentHistoryLine>();
        using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            result.Add(new(
                Convert.ToString(r["EventType"]) ?? "",
                Convert.ToString(r["SourcePrimaryId"]) ?? "",
                DateTime.SpecifyKind(Convert.ToDateTime(r["CreatedUtc"]), DateTimeKind.Utc),
                Convert.ToString(r["PayloadText"]) ?? ""));
        return result;
    }

    public async Task<int> ReadOutgoingTransferCountAsync(
        long accountId,
        BusinessDate date,
        CancellationToken ct) {
        using var connection = await connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        using var cmd = connection.CreateCommand();
        var account = commandDialect.Marker("Account", 0);
        var start = commandDialect.Marker("Start", 1);
        var end = commandDialect.Marker("End", 2);
        // Only events with the exact type or a dotted subtype such as "TransferDelivering.X"
        // count, and each event counts once however many messages point to it.
        cmd.CommandText = $@"SELECT COUNT(DISTINCT e.BusinessEventId)
FROM dbo.OutboundMessage m INNER JOIN dbo.BusinessEvent e ON e.BusinessEventId=m.BusinessEventId
WHERE m.NotificationAccountId={account} AND e.CreatedUtc>={start} AND e.CreatedUtc<{end}
  AND (e.EventType=N'TransferDelivering' OR e.EventType LIKE N'TransferDelivering.%');";
        var business = date.ToDateTime(TimeOfDay.MinValue, DateTimeKind.Utc);
        commandDialect.AddParameter(cmd, "Account", 0, System.Data.DbType.Int64, accountId);
        commandDialect.AddParameter(cmd, "Start", 1, System.Data.DbType.DateTime2, business);
        commandDialect.AddParameter(cmd, "End", 2, System.Data.DbType.DateTime2, business.AddDays(1));
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Only enabled accounts load, in id order. ISNULL keeps the number and name non-null, so the
    /// matching code can compare them directly.
    /// </summary>
    private async Task<List<AccountHead>> LoadAccountsAsync(CancellationToken ct) {
        using var c=await connectionFactory.OpenAsync(ct).ConfigureAwait(false); using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT NotificationAccountId,ExchangeAccountId,ISNULL(AccountNumber,N''),ISNULL(AccountName,N'') FROM dbo.NotificationAccount WHERE IsEnabled=1 ORDER BY NotificationAccountId;";
        var list=new List<AccountHead>();
        using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while(await r.ReadAsync(ct).ConfigureAwait(false)){
            // The raw text is kept for matching, while the numeric form is null when the value
            // does not parse as a long.
            var text=Convert.ToString(r["ExchangeAccountId"])??"";
            list.Add(new(Convert.ToInt64(r["NotificationAccountId"]),long.TryParse(text,out var parsed)?parsed:null,text,Convert.ToString(r[2])??"",Convert.ToString(r[3])??""));
        }
        return list;
    }
    private async Task<List<AccountHead>> FilterCollectionAsync(List<AccountHead> accounts,string reference,CancellationToken ct){
        // A non-numeric collection reference returns no accounts without running a query.
        if(!long.TryParse(reference,out var id))return[];
        using var c=await connectionFactory.OpenAsync(ct).ConfigureAwait(false); using var cmd=c.CreateCommand(); var m=commandDialect.Marker("Id",0);
        // A disabled collection returns no rows. The filter below also intersects with the enabled
        // account list, so members that are disabled accounts drop out.
        cmd.CommandText="SELECT NotificationAccountId FROM dbo.SchedulerAccountCollectionMember m INNER JOIN dbo.SchedulerAccountCollection c ON c.SchedulerAccountCollectionId=m.SchedulerAccountCollectionId WHERE m.SchedulerAccountCollectionId="+m+" AND c.IsEnabled=1;";
        commandDialect.AddParameter(cmd,"Id",0,System.Data.DbType.Int64,id);
        var ids=new HashSet<long>();using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while(await r.ReadAsync(ct).ConfigureAwait(false)) ids.Add(Convert.ToInt64(r[0]));
        return accounts.Where(x=>ids.Contains(x.Id)).ToList();
    }
    private async Task<IReadOnlyList<ScheduledTaskTarget>> LoadPhonesAsync(AccountHead a,CancellationToken ct){
        using var c=await connectionFactory.OpenAsync(ct).ConfigureAwait(false); using var cmd=c.CreateCommand(); var m=commandDialect.Marker("Id",0);
        // Only phones that are both enabled and selected qualify, with the primary number first.
        cmd.CommandText="SELECT NormalizedPhone FROM dbo.AccountPhone WHERE NotificationAccountId="+m+" AND IsEnabled=1 AND IsSelected=1 ORDER BY IsPrimary DESC,AccountPhoneId;";
        commandDialect.AddParameter(cmd,"Id",0,System.Data.DbType.Int64,a.Id);
        var list=new List<ScheduledTaskTarget>();using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Blank values are skipped, and stored phones pass through as read, without
        // NormalizePhone.
        while(await r.ReadAsync(ct).ConfigureAwait(false)){var p=Convert.ToString(r[0]);if(!string.IsNullOrWhiteSpace(p))list.Add(new(new(a.Id),a.ExchangeId,a.Name,a.Number,RecipientType.PhoneNumber,p));}
        return list;
    }
    private async Task<IReadOnlyList<ScheduledTaskTarget>> LoadGroupsAsync(AccountHead a,CancellationToken ct){
        using var c=await connectionFactory.OpenAsync(ct).ConfigureAwait(false); using var cmd=c.CreateCommand(); var m=commandDialect.Marker("Id",0);
        // A group qualifies only when both the link and the group itself are enabled.
        cmd.CommandText="SELECT g.ProviderGroupId FROM dbo.AccountGroupLink l INNER JOIN dbo.WhatsAppGroup g ON g.WhatsAppGroupId=l.WhatsAppGroupId WHERE l.NotificationAccountId="+m+" AND l.IsEnabled=1 AND g.IsEnabled=1 ORDER BY g.WhatsAppGroupId;";
        commandDialect.AddParameter(cmd,"Id",0,System.Data.DbType.Int64,a.Id);
        var list=new List<ScheduledTaskTarget>();using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while(await r.ReadAsync(ct).ConfigureAwait(false)){var p=Convert.ToString(r[0]);if(!string.IsNullOrWhiteSpace(p))list.Add(new(new(a.Id),a.ExchangeId,a.Name,a.Number,RecipientType.WhatsAppGroup,p));}
        return list;
    }
    /// <summary>
    /// A reference in the local-account form must parse and equal the id exactly. Any other
    /// non-blank reference is trimmed and then matched against the id text, the raw exchange id or
    /// the account number, ignoring case.
    /// </summary>
    private static bool MatchesAccount(AccountHead x,string reference){
        if(ScheduledAccountReference.IsLocalAccount(reference)){
            return ScheduledAccountReference.TryGetLocalAccountId(reference,out var id)&&x.Id==id;
        }
        return !string.IsNullOrWhiteSpace(reference)&&(x.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)==reference.Trim()||x.ExchangeText.Equals(reference.Trim(),StringComparison.OrdinalIgnoreCase)||x.Number.Equals(reference.Trim(),StringComparison.OrdinalIgnoreCase));
    }
    private static string NormalizePhone(string value){
        // Plus signs, spaces, hyphens and parentheses are stripped, leaving 7 to 15 digits. For
        // example, "+1 (555) 123-4567" becomes "15551234567", which is 11 digits and passes.
        var t=(value??"").Trim();foreach(var prefix in new[]{"+"," ","-","(",")"})t=TextCompat.Replace(t,prefix,"",StringComparison.Ordinal);
        if(t.Length<7||t.Length>15||!t.All(char.IsDigit))throw new ArgumentException("Scheduled phone target must be a valid international number.");
        return t;
    }
    /// <summary>
    /// Number comes before Name here, while target constructors receive Name then Number, so
    /// positional order matters when building either.
    /// </summary>
    private sealed record AccountHead(long Id,long? ExchangeId,string ExchangeText,string Number,string Name);
}
