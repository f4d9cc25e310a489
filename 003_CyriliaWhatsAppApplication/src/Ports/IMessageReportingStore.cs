/*
 * Reads one message report snapshot for a report request, asynchronously.
 */
using Cyrilia.WhatsApp.Application.Reporting;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IMessageReportingStore
{
    Task<MessageReportSnapshot> ReadAsync(
        MessageReportRequest request,
        CancellationToken cancellationToken);
}
