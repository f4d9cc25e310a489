/*
 * Contracts for manual template previews. One preparer builds a prepared account template from a
 * request together with a provider template, revision and output type. One browser reads a page of
 * operations for a request.
 */
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public interface IManualTemplateDataPreparer
{
    Task<PreparedAccountTemplate> PrepareAsync(
        ManualTemplateDataRequest request,
        ProviderTemplateItem template,
        ProviderTemplateRevision revision,
        ProviderTemplateOutputType output,
        CancellationToken ct);
}

public interface IManualTemplateOperationBrowser
{
    Task<ManualTemplateOperationPage> ReadOperationsAsync(
        ManualTemplateOperationRequest request,
        CancellationToken ct);
}

/// <summary>
/// Document kinds have explicit values starting at 0, so stored numbers keep their meaning if
/// members are reordered.
/// </summary>
public enum ManualTemplateDocumentKind
{
    DetailedStatement = 0,
    BalanceConfirmation = 1,
    TransferOutgoing = 2,
    TransferDisbursed = 3,
    ExchangeRates = 4,
    NotificationLog = 5,
    DailyDocumentsIndex = 6,
    DailyEntryNotice = 7
}
