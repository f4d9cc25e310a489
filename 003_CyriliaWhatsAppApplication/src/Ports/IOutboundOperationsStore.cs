namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Operator actions on the outbound queue.
/// </summary>
public interface IOutboundOperationsStore
{
    /// <summary>Persists one sanitized request before preparing recipient-addressed outbound rows, so
    /// replay reuses the same rows without retaining recipient values.</summary>
    Task<EnqueueManualCampaignResult>
        EnqueueManualCampaignAsync(
            EnqueueManualCampaignCommand command,
            CancellationToken cancellationToken);

    /// <summary>Cancels only an eligible local outbound row. Terminal rows are not mutated.</summary>
    Task<bool> CancelAsync(
        long outboundMessageId,
        string operatorName,
        string reason,
        CancellationToken cancellationToken);

    /// <summary>Writes a redacted export audit containing only count and safe filter summary.</summary>
    Task RecordRedactedExportAsync(
        string operatorName,
        int rowCount,
        string safeFilterSummary,
        CancellationToken cancellationToken);
}
