namespace Cyrilia.WhatsApp.Infrastructure.Exchange.DailyEntries;

/// <summary>
/// Command text plus the account and document parameter names in marker order.
/// </summary>
internal sealed record DailyEntriesSql(
    string CommandText,
    IReadOnlyList<string> AccountLogicalNames,
    IReadOnlyList<string> DocumentLogicalNames);
