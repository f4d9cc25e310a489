using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Outbox actions on the frozen template of the selected message: show the template snapshot it
/// was sent with, and ask Belritra for the current state of its request.
/// </summary>
public sealed class OutboxActionsViewModel : INotifyPropertyChanged
{
    private readonly MessagesViewModel _messages;
    private readonly IProviderTemplateClient _templates;
    private readonly IMessageTemplateDialogService _dialogs;
    private string? _status;
    private bool _busy;

    public OutboxActionsViewModel(
        MessagesViewModel messages,
        IProviderTemplateClient templates,
        IMessageTemplateDialogService dialogs,
        IOperationalAuthorizationPolicy? authorization = null)
    {
        _messages = messages;
        _templates = templates;
        _dialogs = dialogs;
        var policy = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        OpenFrozenTemplateCommand = new AsyncRelayCommand(OpenFrozenTemplateAsync,
            () => !_busy && _messages.Details?.TemplateSnapshot is not null, policy, OperationalOperation.ViewOutboundMessages, Deny);
        CheckFrozenRequestCommand = new AsyncRelayCommand(CheckFrozenRequestAsync,
            () => !_busy && _messages.Details?.ProviderRequestGuid is not null, policy, OperationalOperation.ViewOutboundMessages, Deny);
        _messages.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(MessagesViewModel.Details) or nameof(MessagesViewModel.SelectedMessage)) { Status = null; Raise(); }
        };
    }

    public AsyncRelayCommand OpenFrozenTemplateCommand { get; }
    public AsyncRelayCommand CheckFrozenRequestCommand { get; }
    public string? Status { get => _status; private set { _status = value; OnPropertyChanged(); } }

    private async Task OpenFrozenTemplateAsync()
    {
        if (_messages.Details?.TemplateSnapshot is not { } snapshot) return;
        await RunAsync(() => _dialogs.ShowAsync(snapshot, CancellationToken.None), "تعذر عرض القالب المجمّد.").ConfigureAwait(true);
    }

    private async Task CheckFrozenRequestAsync()
    {
        if (_messages.Details?.ProviderRequestGuid is not { } requestId) return;
        await RunAsync(async () =>
        {
            var result = await _templates.GetStatusAsync(requestId, CancellationToken.None).ConfigureAwait(true);
            Status = TemplateDeliveryPolicy.Classify(result) switch
            {
                TemplateDeliveryDisposition.Sent => "أكد Belritra التسليم.",
                TemplateDeliveryDisposition.Waiting => $"الطلب قيد المعالجة لدى Belritra ({result.PreparationStatus}).",
                TemplateDeliveryDisposition.Failed => $"فشل الطلب لدى Belritra ({result.PreparationStatus}).",
                _ => $"تحتاج حالة الطلب إلى متابعة ({result.SafeErrorCode ?? result.PreparationStatus})."
            };
        }, "تعذر قراءة حالة الطلب من Belritra.").ConfigureAwait(true);
    }

    private async Task RunAsync(Func<Task> action, string failure)
    {
        _busy = true; Raise();
        try { await action().ConfigureAwait(true); }
        catch (Exception) { Status = failure; }
        finally { _busy = false; Raise(); }
    }

    private void Deny(OperationalAuthorizationDecision decision) => Status = decision.UserMessage;

    private void Raise()
    {
        OpenFrozenTemplateCommand.RaiseCanExecuteChanged();
        CheckFrozenRequestCommand.RaiseCanExecuteChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
