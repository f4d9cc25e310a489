/*
 * Answers a claimed balance-confirmation auto-reply request with either a text reply, a template
 * delivery or a rendered PNG statement. The request's account is resolved first, then an optional
 * template binding picks the delivery route, and the provider's file-sending feature is checked
 * only for the image route. After the exchange schema is probed, non-zero balances are read; an
 * empty result ends in a text reply. Text and image replies complete the request through the queue
 * store with a completion token derived from the request id and action code, while the template
 * route hands completion to AutomaticTemplateDelivery.
 */
using System.Globalization;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class HandleBalanceConfirmationAutoReplyUseCase
{
    private readonly AutoReplyAccountSelectionService accountSelection;
    private readonly IAccountBalanceSourceReader balanceReader;
    private readonly IExchangeSchemaProbe schemaProbe;
    private readonly VersionedDocumentRenderer renderer;
    private readonly IProviderFeatureSource providerFeatures;
    private readonly IProductSettingReader settings;
    private readonly IAutoReplyRequestQueueStore queueStore;
    /// <summary>
    /// Optional resolver; when absent, no binding is found and template delivery is never chosen.
    /// </summary>
    private readonly TemplateDeliveryBindingResolver? bindings;

    public HandleBalanceConfirmationAutoReplyUseCase(
        AutoReplyAccountSelectionService accountSelection,
        IAccountBalanceSourceReader balanceReader,
        IExchangeSchemaProbe schemaProbe,
        VersionedDocumentRenderer renderer,
        IProviderFeatureSource providerFeatures,
        IProductSettingReader settings,
        IAutoReplyRequestQueueStore queueStore,
        TemplateDeliveryBindingResolver? bindings = null)
    {
        this.accountSelection = accountSelection;
        this.balanceReader = balanceReader;
        this.schemaProbe = schemaProbe;
        this.renderer = renderer;
        this.providerFeatures = providerFeatures;
        this.settings = settings;
        this.queueStore = queueStore;
        this.bindings = bindings;
    }

    public async Task<StatementAutoReplyHandleResult> ExecuteAsync(
        ClaimedAutoReplyRequest request,
        BusinessDate businessDate,
        CancellationToken cancellationToken)
    {
        // Ordinal, case-sensitive match, so any other action code throws instead of producing a
        // reply.
        if (!request.ActionCode.Equals(
                "Account.BalanceConfirmation",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Balance-confirmation handler received an unsupported action.");
        }

        AutoReplyAccountSelection selection = await this.accountSelection.ResolveAsync(
            request,
            businessDate.Year,
            cancellationToken).ConfigureAwait(false);

        // A selection error is sent verbatim as the text reply, using the original request because
        // no account is known yet.
        if (selection.ErrorResponseText is not null)
        {
            return await CompleteTextAsync(
                request,
                selection.ErrorResponseText,
                cancellationToken).ConfigureAwait(false);
        }

        // The exchange id must parse as a long: "00123" gives 123, while an empty or non-numeric
        // id, or a missing account, ends in a fixed text reply.
        if (selection.Account is null
            || !long.TryParse(
                selection.Account.ExchangeAccountId,
                out long accountId))
        {
            return await CompleteTextAsync(
                request,
                "تعذر تحديد حساب صالح للخدمة. يرجى مراجعة ربط الحساب.",
                cancellationToken).ConfigureAwait(false);
        }

        // Copies the request with the selected notification account; later completions use this
        // copy, while the request id used for tokens stays the same.
        ClaimedAutoReplyRequest accountRequest = request with
        {
            NotificationAccountId = selection.Account.NotificationAccountId
        };

        TemplateDeliveryBinding? binding = this.bindings is null
            ? null
            : (await this.bindings.ResolveAsync(
                new TemplateProducerKey(
                    TemplateProducerKind.AutoReplyCommand,
                    accountRequest.AutoReplyCommandId),
                ManualTemplateDocumentKind.BalanceConfirmation,
                cancellationToken).ConfigureAwait(false)).Binding;

        // A null binding, or no resolver at all, compares unequal to BelritraTemplate, so delivery
        // falls back to the rendered image.
        bool templateDelivery = binding?.Method
            == DocumentDeliveryMethod.BelritraTemplate;

        // The "Send Files" feature gates only the image route, so template delivery proceeds even
        // without it.
        if (!templateDelivery
            && !await this.providerFeatures.HasFeatureAsync(
                "Send Files",
                cancellationToken).ConfigureAwait(false))
        {
            return await CompleteTextAsync(
                accountRequest,
                "خدمة إرسال الملفات غير متاحة ضمن اشتراك مزود الخدمة الحالي.",
                cancellationToken).ConfigureAwait(false);
        }

        ExchangeSchemaCompatibility schema = await this.schemaProbe.ProbeAsync(
            cancellationToken).ConfigureAwait(false);

        // An incompatible schema, or one with no flavor, throws rather than replying, unlike the
        // data problems above.
        if (!schema.IsCompatible || schema.SchemaFlavor is null)
        {
            throw new InvalidOperationException(
                "Exchange schema compatibility check failed.");
        }

        // Zero balances are excluded, so an empty line set means the account has nothing non-zero
        // to confirm on this date.
        AccountBalanceSnapshot balanceSnapshot = await this.balanceReader.ReadAsync(
            schema,
            accountId,
            businessDate,
            includeZeroBalances: false,
            cancellationToken).ConfigureAwait(false);

        if (!balanceSnapshot.Lines.Any())
        {
            return await CompleteTextAsync(
                accountRequest,
                "لا توجد أرصدة غير صفرية للحساب حتى التاريخ المحدد.",
                cancellationToken).ConfigureAwait(false);
        }

        // The same configured message feeds both the template payload and the rendered document.
        string message = await this.settings.GetStringAsync(
            "Documents.BalanceConfirmationMessage",
            cancellationToken).ConfigureAwait(false);

        if (templateDelivery)
        {
            string captionText =
                $"مصادقة رصيد حتى يوم {businessDate:dd/MM/yyyy}";

            // The null-forgiving binding is sound because templateDelivery is true only when a
            // binding was resolved.
            return await AutomaticTemplateDelivery.CompleteAsync(
                this.queueStore,
                accountRequest,
                CyriliaTemplatePayloadMapper.Balance(
                    binding!,
                    balanceSnapshot,
                    message),
                captionText,
                cancellationToken).ConfigureAwait(false);
        }

        // The company name is read only on the image route, since the template payload does not
        // use it.
        string companyName = await this.settings.GetStringAsync(
            "Company.DisplayName",
            cancellationToken).ConfigureAwait(false);
        StructuredDocument document = BalanceConfirmationDocumentBuilder.Build(
            balanceSnapshot,
            message,
            companyName);

        // Renders a 1080×1527 PNG; the placeholder values turn null names into empty strings, and
        // the business date is formatted with the invariant culture, so 5 March 2024 becomes
        // "05-03-2024".
        VersionedRenderedDocument rendered = await this.renderer.RenderAsync(
            "AutoReply.BalanceConfirmation",
            document,
            new DocumentRenderOptions(
                RenderOutputFormat.Png,
                1080,
                1527,
                "Segoe UI",
                38,
                28,
                24,
                54,
                12,
                false),
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["CompanyName"] = companyName ?? string.Empty,
                ["BusinessDate"] = businessDate.ToString(
                    "dd-MM-yyyy",
                    CultureInfo.InvariantCulture),
                ["AccountName"] = selection.Account.AccountName ?? string.Empty,
                ["AccountNumber"] = selection.Account.AccountNumber ?? string.Empty,
                ["Caption"] = "مصادقة الأرصدة"
            },
            cancellationToken).ConfigureAwait(false);

        RenderedDocument statement = rendered.Rendered;
        string caption = $"مصادقة رصيد حتى يوم {businessDate:dd/MM/yyyy}";
        // Dashes replace the caption's slashes because '/' cannot appear in a file name; TrimStart
        // means both ".png" and "png" yield a single dot before the extension.
        string fileName = $"مصادقة رصيد حتى يوم {businessDate:dd-MM-yyyy}.{statement.FileExtension.TrimStart('.')}";
        // The content hash is the SHA-256 of the exact bytes being sent, alongside the template
        // version used for rendering.
        var response = new AutoReplyDocumentResponse(
            caption,
            rendered.DocumentTemplateVersionId,
            fileName,
            statement.ContentType,
            (byte)statement.Format,
            statement.Bytes,
            CryptoCompat.Sha256(statement.Bytes));

        // The token depends only on request id and action code, so a retried request gets the same
        // token; for id 42 the hashed text is
        // "AutoReply|42|Account.BalanceConfirmation|Document|1".
        byte[] completionToken = CryptoCompat.Sha256(System.Text.Encoding.UTF8.GetBytes(
            $"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Document|1"));

        // The final flag true marks a document reply, and the caption is returned as the result
        // text.
        return new StatementAutoReplyHandleResult(
            await this.queueStore.CompleteWithDocumentResponseAsync(
                accountRequest,
                response,
                completionToken,
                cancellationToken).ConfigureAwait(false),
            caption,
            true);
    }

    /// <summary>
    /// Completes the request with a plain text reply; the "Response" segment keeps its token
    /// distinct from the document token for the same request, and the result carries the text
    /// itself with the flag false.
    /// </summary>
    private async Task<StatementAutoReplyHandleResult> CompleteTextAsync(
        ClaimedAutoReplyRequest request,
        string text,
        CancellationToken cancellationToken)
    {
        byte[] completionToken = CryptoCompat.Sha256(System.Text.Encoding.UTF8.GetBytes(
            $"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Response|1"));

        return new StatementAutoReplyHandleResult(
            await this.queueStore.CompleteWithTextResponseAsync(
                request,
                text,
                completionToken,
                cancellationToken).ConfigureAwait(false),
            text,
            false);
    }
}
