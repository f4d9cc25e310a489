/*
 * Immutable records carry an account statement with its per-currency lines, and a per-currency
 * balance summary, as plain data; only the statement computes anything, checking whether any line
 * is a movement.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record AccountStatementSnapshot(
    long ExchangeAccountId,
    string AccountName,
    string AccountNumber,
    BusinessDate? PeriodStart,
    BusinessDate PeriodEnd,
    long? CurrencyId,
    IReadOnlyList<AccountStatementLine> Lines)
{
    /// <summary>
    /// False for an empty list or when every line is some other row kind, so a statement holding
    /// only non-movement rows reports no movements.
    /// </summary>
    public bool HasMovements => Lines.Any(x => x.Kind == AccountStatementRowKind.Movement);
}

public sealed record AccountStatementLine(
    AccountStatementRowKind Kind,
    long CurrencyId,
    string CurrencyName,
    decimal Debit,
    decimal Credit,
    decimal? RunningBalance,
    string BalanceState,
    BusinessDate? BusinessDate,
    long? EntryId,
    long? DetailId,
    long? DocumentNumber,
    string? DocumentName,
    string? Notes);

public sealed record AccountSummaryBalanceSnapshot(
    long ExchangeAccountId,
    string AccountName,
    string AccountNumber,
    string Caption,
    IReadOnlyList<AccountSummaryBalanceLine> Lines);

public sealed record AccountSummaryBalanceLine(
    long CurrencyId,
    string CurrencyName,
    decimal Amount);
