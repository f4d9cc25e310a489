/*
 * Immutable request and result records for fetching manual template data and pages of transfer
 * operations, plus an exception type that carries only a message.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

using Cyrilia.WhatsApp.Compatibility;

/// <summary>
/// PeriodStart may be null while PeriodEnd is required, and ReportKind defaults to
/// "TransferOutgoing" when omitted.
/// </summary>
public sealed record ManualTemplateDataRequest(
    long NotificationAccountId,
    BusinessDate? PeriodStart,
    BusinessDate PeriodEnd,
    string? DocumentReference = null,
    string ReportKind = "TransferOutgoing",
    long? SelectedTransferId = null);

public sealed class ManualTemplateDataException(string message) : Exception(message);

/// <summary>
/// Only the account, kind and year are required, and the reference and both Before values default
/// to null.
/// </summary>
public sealed record ManualTemplateOperationRequest(
    long NotificationAccountId,
    ManualTemplateDocumentKind Kind,
    int SyncReferenceYear,
    string? Reference = null,
    DateTime? BeforeBusinessDate = null,
    long? BeforeTransferId = null);

public sealed record ManualTemplateOperation(
    long TransferId,
    DateTime BusinessDate,
    string PublicNumber,
    long? DocumentNumber,
    decimal Amount,
    string CurrencyName,
    string SenderName,
    string ReceiverName);

public sealed record ManualTemplateOperationPage(
    IReadOnlyList<ManualTemplateOperation> Items,
    bool HasMore);
