/*
 * Immutable records describing one transfer and one account-ledger entry, each carrying its
 * amount, currency id and name, business date and reference fields.
 */
namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record LastTransferActivity(
    long TransferId,
    string PublicNumber,
    DateTime BusinessDate,
    decimal Amount,
    long CurrencyId,
    string CurrencyName,
    string PartyName,
    string CounterpartyName);

public sealed record LastAccountEntryActivity(
    long EntryId,
    string DocumentName,
    string? DocumentNumber,
    decimal Amount,
    long CurrencyId,
    string CurrencyName,
    DateTime BusinessDate);
