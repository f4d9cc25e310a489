/*
 * Holds the values parsed from an auto-reply request's arguments, plus the raw argument list,
 * parity-review flag and validation error.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record AutoReplyBusinessArguments(
    string ActionCode,
    string? AccountNumber,
    int? Month,
    int? Day,
    long? CurrencyId,
    BusinessDate? PeriodStart,
    BusinessDate? PeriodEnd,
    IReadOnlyList<string> RawArguments,
    bool RequiresParityReview,
    string? ValidationError);
