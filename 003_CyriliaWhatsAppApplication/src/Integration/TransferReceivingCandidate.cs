/*
 * Immutable transfer snapshot: the positional constructor holds the transfer, account, currency,
 * commission, branch and party details, and init-only properties can attach source metadata
 * afterwards. SourcePrimaryId is derived from TransferId, and the two constants label the record's
 * source and event type.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record TransferReceivingCandidate(
    long TransferId,
    long AccountId,
    decimal Amount,
    decimal? Balance,
    long CurrencyId,
    string? CurrencyName,
    string? SenderName,
    string? SenderPhone,
    string? ReceiverName,
    string? ReceiverPhone,
    DateTime BusinessDate,
    string? Notes,
    long? EntryId,
    long? TargetId,
    string? TargetName,
    string? UserName,
    string? PublicNumber,
    decimal Commission,
    long CommissionCurrencyId,
    string? CommissionCurrencyName,
    long? BillNumber,
    long? TransferNumber,
    long? DisplayNumber,
    DateTime? EnterTime,
    long? BranchId,
    string? BranchName,
    string? AccountName,
    string? AccountNumber,
    string? ReferenceExpress,
    long? TargetAccountId,
    string? DocumentName)
{
    /// <summary>
    /// Constants are static, so System.Text.Json does not write them as properties of a serialized
    /// instance.
    /// </summary>
    public const string SourceCode = "TransfersReceiving";
    public const string EventType = "TransferOutgoing";

    /// <summary>
    /// These are settable only in an initializer or `with` expression, are not constructor
    /// parameters, and still count in record equality.
    /// </summary>
    public string? SourceIdentity { get; init; }
    public string? SourceVariant { get; init; }

    /// <summary>
    /// When null, this is left out of JSON output, whereas SourceIdentity and SourceVariant are
    /// written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public long? SourceId { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceName { get; init; }

    /// <summary>
    /// This is computed on each read and is not stored, so it plays no part in equality; invariant
    /// culture makes TransferId -5 yield "-5" under any current culture.
    /// </summary>
    public string SourcePrimaryId => TransferId.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
