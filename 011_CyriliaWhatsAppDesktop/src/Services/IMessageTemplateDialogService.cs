using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Messages;

namespace Cyrilia.WhatsApp.Desktop.Services;

/// <summary>Displays a supplied read-only snapshot; parent cancellation closes it.</summary>
public interface IMessageTemplateDialogService
{
    Task ShowAsync(MessageTemplateSnapshot snapshot, CancellationToken cancellationToken);
}
