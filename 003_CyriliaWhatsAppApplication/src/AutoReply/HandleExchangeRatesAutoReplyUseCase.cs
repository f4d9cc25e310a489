/*
 * Handles a claimed auto-reply request for exchange rates and completes it in the queue store with
 * either a provider template, a rendered PNG document or a fixed text reply. An optional binding
 * resolver decides the template path. Otherwise the provider must offer file sending and at least
 * one enabled rate must exist before a document is built and rendered. When either check fails,
 * the request finishes through CompleteTextAsync instead. The text and document completions store
 * a SHA-256 request hash built from the request id and action code, and return the row version the
 * store reports.
 */
using System.Security.Cryptography;
using System.Text;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class HandleExchangeRatesAutoReplyUseCase
{
    private readonly IPublishedExchangeRateStore _exchangeRates;
    private readonly IProductSettingReader _settings;
    private readonly IAutoReplyRequestQueueStore _queueStore;
    private readonly VersionedDocumentRenderer _renderer;
    private readonly IProviderFeatureSource _providerFeatures;
    /// <summary>
    /// Optional; when null, the template path is never taken and every request goes through the
    /// file-sending feature check.
    /// </summary>
    private readonly TemplateDeliveryBindingResolver? _bindings;

    public HandleExchangeRatesAutoReplyUseCase(
        IPublishedExchangeRateStore exchangeRates,
        VersionedDocumentRenderer renderer,
        IProviderFeatureSource providerFeatures,
        IProductSettingReader settings,
        IAutoReplyRequestQueueStore queueStore,
        TemplateDeliveryBindingResolver? bindings = null)
    {
        _exchangeRates = exchangeRates;
        _renderer = renderer;
        _providerFeatures = providerFeatures;
        _settings = settings;
        _queueStore = queueStore;
        _bindings = bindings;
    }

    public async Task<StatementAutoReplyHandleResult> ExecuteAsync(ClaimedAutoReplyRequest request, BusinessDate businessDate, CancellationToken cancellationToken)
    {
        // Ordinal comparison, so the action code must match exactly, including case.
        if (!request.ActionCode.Equals("Currency.ExchangeRates", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Exchange-rate handler received an unsupported action.");
        }

        TemplateDeliveryBinding? binding = _bindings is null
            ? null
            : (await _bindings.ResolveAsync(new TemplateProducerKey(TemplateProducerKind.AutoReplyCommand, request.AutoReplyCommandId),
                ManualTemplateDocumentKind.ExchangeRates, cancellationToken).ConfigureAwait(false)).Binding;
        // A missing resolver or binding leaves this false.
        bool belritra = binding?.Method == DocumentDeliveryMethod.BelritraTemplate;
        // Template delivery skips the file-sending feature check; without that feature the request
        // ends with a text reply and no rates are loaded.
        if (!belritra && !await _providerFeatures.HasFeatureAsync("Send Files", cancellationToken).ConfigureAwait(false))
        {
            return await CompleteTextAsync(request, "خدمة إرسال الملفات غير متاحة ضمن اشتراك مزود الخدمة الحالي.", cancellationToken).ConfigureAwait(false);
        }

        IReadOnlyList<PublishedExchangeRateLine> rates = await _exchangeRates.LoadEnabledAsync(cancellationToken).ConfigureAwait(false);
        // No enabled rates ends the request with a text reply before the title is read or anything
        // is rendered.
        if (rates.Count == 0)
        {
            return await CompleteTextAsync(request, "الخدمة غير فعالة حاليا", cancellationToken).ConfigureAwait(false);
        }

        // The title is read before the branch because both the template payload and the rendered
        // document use it.
        string? title = await _settings.GetStringAsync("ExchangeRates.Title", cancellationToken).ConfigureAwait(false);
        if (belritra)
        {
            // The null-forgiving operator holds because the template path is chosen only when a
            // binding was resolved.
            return await AutomaticTemplateDelivery.CompleteAsync(_queueStore, request,
                    CyriliaTemplatePayloadMapper.Rates(binding!, rates, businessDate, title),
                    $"أسعار الصرف {businessDate:yyyy-MM-dd}", cancellationToken).ConfigureAwait(false);
        }

        string? issuerName = await _settings.GetStringAsync("Company.DisplayName", cancellationToken).ConfigureAwait(false);
        StructuredDocument document = ExchangeRateDocumentBuilder.Build(rates, businessDate, title, issuerName);
        DocumentRenderOptions options = new(RenderOutputFormat.Png, 1080, 1527, "Segoe UI", 38f, 28f, 24f, 54f, 12f, false);
        // Null values are replaced before rendering: a missing issuer name becomes empty and a
        // missing title falls back to a fixed caption. The placeholder date uses the invariant
        // culture in day-month-year order.
        VersionedRenderedDocument versioned = await _renderer.RenderAsync("AutoReply.ExchangeRates", document, options, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["CompanyName"] = issuerName ?? string.Empty, ["BusinessDate"] = businessDate.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture), ["AccountName"] = string.Empty, ["AccountNumber"] = string.Empty, ["Caption"] = title ?? "أسعار الصرف"
        }, cancellationToken).ConfigureAwait(false);
        var rendered = versioned.Rendered;
        string caption = $"أسعار الصرف {businessDate:yyyy-MM-dd}";
        // TrimStart drops a leading dot, so an extension given as ".png" or "png" both give a name
        // ending in ".png".
        string fileName = $"أسعار الصرف {businessDate:yyyy-MM-dd}.{rendered.FileExtension.TrimStart('.')}";
        AutoReplyDocumentResponse response = new(caption, versioned.DocumentTemplateVersionId, fileName, rendered.ContentType, (byte)rendered.Format, rendered.Bytes, CryptoCompat.Sha256(rendered.Bytes));
        // The "Document" segment keeps this hash distinct from the text reply's "Response" hash
        // for the same request id and action.
        byte[] requestHash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes($"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Document|1"));
        long rowVersion = await _queueStore.CompleteWithDocumentResponseAsync(request, response, requestHash, cancellationToken).ConfigureAwait(false);
        // The true flag marks a document result; CompleteTextAsync passes false.
        return new StatementAutoReplyHandleResult(rowVersion, caption, true);
    }

    private async Task<StatementAutoReplyHandleResult> CompleteTextAsync(ClaimedAutoReplyRequest request, string text, CancellationToken cancellationToken)
    {
        // Deterministic input, so repeated completions of one request produce the same hash.
        byte[] requestHash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes($"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Response|1"));
        long row = await _queueStore.CompleteWithTextResponseAsync(request, text, requestHash, cancellationToken).ConfigureAwait(false);
        return new StatementAutoReplyHandleResult(row, text, false);
    }
}
