using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.Views;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.Services;

/// <summary>
/// Shows the template a message was frozen with: a Belritra revision in a review window, or the
/// text of a local template version.
/// </summary>
public sealed class MessageTemplateDialogService : IMessageTemplateDialogService
{
    private readonly IMessageTemplateStore _templates;
    private readonly IProviderTemplateClient _client;
    private readonly IOperationalAuthorizationPolicy _authorization;

    public MessageTemplateDialogService(
        IMessageTemplateStore templates,
        IAccountReadStore accounts,
        IProviderTemplateClient client,
        IOperationalAuthorizationPolicy authorization)
    {
        _templates = templates;
        _client = client;
        _authorization = authorization;
    }

    public async Task ShowAsync(MessageTemplateSnapshot snapshot, CancellationToken cancellationToken)
    {
        var decision = _authorization.Authorize(OperationalOperation.ViewOutboundMessages);
        if (!decision.Allowed) { ApplicationMessageBox.Show(decision.ToDisplayText(), snapshot.Key); return; }
        if (snapshot.LocalVersionId is { } versionId)
        {
            var template = (await _templates.ReadTemplatesAsync(cancellationToken).ConfigureAwait(true))
                .FirstOrDefault(item => item.TemplateCode == snapshot.Key);
            var version = template is null ? null
                : (await _templates.ReadDetailsAsync(template.MessageTemplateId, cancellationToken).ConfigureAwait(true))
                    .Versions.FirstOrDefault(item => item.MessageTemplateVersionId == versionId);
            ApplicationMessageBox.Show(version?.TemplateText ?? MessageIdentityText(snapshot), snapshot.Key);
            return;
        }
        if (snapshot.ProviderTemplateId is not { } templateId || snapshot.ProviderRevisionId is not { } revisionId)
        {
            ApplicationMessageBox.Show(MessageIdentityText(snapshot), snapshot.Key);
            return;
        }
        var revision = await _client.GetRevisionAsync(templateId, revisionId, cancellationToken).ConfigureAwait(true);
        var window = new Window
        {
            Title = snapshot.Key,
            Width = 720,
            Height = 600,
            Owner = System.Windows.Application.Current?.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ProviderTemplateReviewView(snapshot, revision)
        };
        using var registration = cancellationToken.Register(window.Close);
        window.ShowDialog();
    }

    private static string MessageIdentityText(MessageTemplateSnapshot snapshot)
        => $"{snapshot.Key} v{snapshot.Version}";
}
