/*
 * Answers a claimed statement auto-reply request with either a text reply or a detailed statement
 * document, completing it through the queue store. ExecuteAsync validates the action, resolves the
 * account, probes the exchange schema, then branches: summary actions become formatted text, while
 * detailed actions are delivered as a provider template or as a rendered PDF with a hash. Every
 * exit that is not an exception completes the request exactly once, either through
 * CompleteTextAsync, through the template helper or through the document completion call at the
 * end.
 */
using System.Globalization;
using System.Text;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class HandleStatementAutoReplyUseCase
{
    /// <summary>
    /// Matched with ordinal, case-sensitive comparison; membership decides both whether the action
    /// is accepted and which branch ExecuteAsync takes.
    /// </summary>
    private static readonly HashSet<string> SummaryActions = new(StringComparer.Ordinal)
    { "Statement.Summary.Today", "Statement.Summary.Week", "Statement.Summary.Month" };

    private static readonly HashSet<string> DetailedActions = new(StringComparer.Ordinal)
    {
        "Statement.Detailed.Today", "Statement.Detailed.Week", "Statement.Detailed.Month",
        "Statement.Detailed.Period", "Statement.Detailed.SpecificMonth",
        "Statement.Detailed.ToToday", "Statement.Detailed.SpecificDayMonth", "Statement.Detailed.CurrencyMonth"
    };

    /// <summary>
    /// All dependencies are assigned once in the constructor; only _bindings may be null, and
    /// ExecuteAsync checks for that before using it.
    /// </summary>
    private AutoReplyAccountSelectionService _accountSelection;
    private IAccountStatementSourceReader _statementReader;
    private IExchangeSchemaProbe _schemaProbe;
    private VersionedDocumentRenderer _renderer;
    private IProviderFeatureSource _providerFeatures;
    private IProductSettingReader _settings;
    private IAutoReplyRequestQueueStore _queueStore;
    private TemplateDeliveryBindingResolver _bindings;

    public HandleStatementAutoReplyUseCase(
        AutoReplyAccountSelectionService accountSelection,
        IAccountStatementSourceReader statementReader,
        IExchangeSchemaProbe schemaProbe,
        VersionedDocumentRenderer renderer,
        IProviderFeatureSource providerFeatures,
        IProductSettingReader settings,
        IAutoReplyRequestQueueStore queueStore,
        TemplateDeliveryBindingResolver? bindings = null)
    {
        _accountSelection = accountSelection;
        _statementReader = statementReader;
        _schemaProbe = schemaProbe;
        _renderer = renderer;
        _providerFeatures = providerFeatures;
        _settings = settings;
        _queueStore = queueStore;
        _bindings = bindings!;
    }

    public async Task<StatementAutoReplyHandleResult> ExecuteAsync(ClaimedAutoReplyRequest request, BusinessDate businessDate, CancellationToken cancellationToken)
    {
        // An action in neither set throws before any account lookup or queue write, so the request
        // is not completed here.
        if (!SummaryActions.Contains(request.ActionCode) && !DetailedActions.Contains(request.ActionCode))
            throw new InvalidOperationException("Statement handler received an unsupported action.");

        AutoReplyAccountSelection selection =
            await _accountSelection.ResolveAsync(request, businessDate.Year, cancellationToken).ConfigureAwait(false);
        // A selection error is sent back to the user as an ordinary text completion rather than
        // raised as an exception.
        if (selection.ErrorResponseText is not null)
            return await CompleteTextAsync(request, selection.ErrorResponseText, cancellationToken).ConfigureAwait(false);
        // The exchange account id must parse as a long; a missing account or a non-numeric id both
        // produce the same fixed text reply.
        if (selection.Account is null || !long.TryParse(selection.Account.ExchangeAccountId, out long accountId))
            return await CompleteTextAsync(request, "تعذر تحديد حساب صالح للخدمة. يرجى مراجعة ربط الحساب.", cancellationToken).ConfigureAwait(false);
        // The request is a record copied with the chosen notification account, so every completion
        // after this point carries it; the earlier error replies do not.
        request = request with { NotificationAccountId = selection.Account.NotificationAccountId };

        ExchangeSchemaCompatibility schema = await _schemaProbe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        bool schemaPass = schema.IsCompatible;
        // Compatibility alone is not enough: a null schema flavor also fails the check, and
        // failure throws instead of replying.
        if (schemaPass)
        {
            ExchangeSchemaFlavor? flavorCheck = schema.SchemaFlavor;
            schemaPass = flavorCheck is not null;
        }
        if (!schemaPass) throw new InvalidOperationException("Exchange schema compatibility check failed.");

        if (SummaryActions.Contains(request.ActionCode))
        {
            AccountSummaryBalanceSnapshot summary = await _statementReader
                .ReadLegacySummaryAsync(schema, accountId, request.ActionCode, businessDate, cancellationToken)
                .ConfigureAwait(false);
            return await CompleteTextAsync(
                request,
                AccountStatementFormatter.FormatSummary(summary),
                cancellationToken).ConfigureAwait(false);
        }

        // With no resolver injected, the binding stays null, templateDelivery is false and the
        // file-sending feature check decides.
        TemplateDeliveryBinding? statementBinding = _bindings is null ? null
            : (await _bindings.ResolveAsync(new TemplateProducerKey(TemplateProducerKind.AutoReplyCommand, request.AutoReplyCommandId), ManualTemplateDocumentKind.DetailedStatement, cancellationToken).ConfigureAwait(false)).Binding;
        bool templateDelivery = statementBinding?.Method == DocumentDeliveryMethod.BelritraTemplate;
        // The || short-circuits, so the provider feature is only queried when template delivery is
        // not used.
        bool gate = templateDelivery || await _providerFeatures.HasFeatureAsync("Send Files", cancellationToken).ConfigureAwait(false);
        if (!gate)
            return await CompleteTextAsync(request, "خدمة إرسال الملفات غير متاحة ضمن اشتراك مزود الخدمة الحالي.", cancellationToken).ConfigureAwait(false);

        // The setting defaults to 31 and is compared against a difference of day numbers, not
        // years.
        int maxYears = await _settings.GetInt32Async("AutoReply.StatementMaxDays", 31, cancellationToken).ConfigureAwait(false);
        AutoReplyStatementScope scope = AutoReplyStatementScopeResolver.Resolve(
            request.ActionCode, selection.Arguments, businessDate);
        // Only the Period action is length-checked, and only when the scope has a start; for
        // example, start day number 100 and end 135 give 35 > 31 and are rejected, while end 131
        // gives 31 and passes.
        if (request.ActionCode == "Statement.Detailed.Period"
            && scope.Start is { } periodStart && scope.End.DayNumber - periodStart.DayNumber > maxYears)
        {
            return await CompleteTextAsync(
                request, $"لايمكن ان يكون الفارق بين بداية الفترة ونهاية الفترة اكثر من {maxYears} يوما",
                cancellationToken).ConfigureAwait(false);
        }
        AccountStatementSnapshot snapshot = await _statementReader.ReadDetailedAsync(
            schema,
            new AccountStatementReadRequest(accountId, scope.Start, scope.End, scope.IncludeOpeningBalance, scope.CurrencyId),
            cancellationToken).ConfigureAwait(false);
        // The empty-result wording depends on whether the scope filtered by a currency.
        if (!snapshot.HasMovements)
        {
            string empty = scope.CurrencyId is not null
                ? "لا يوجد حركة بحسابكم للعملة المحددة"
                : "لا يوجد حركة";
            return await CompleteTextAsync(request, empty, cancellationToken).ConfigureAwait(false);
        }
        // Template delivery hands the snapshot to the template mapper and completes the request
        // there, skipping local rendering entirely.
        if (templateDelivery)
            return await AutomaticTemplateDelivery.CompleteAsync(_queueStore, request,
                CyriliaTemplatePayloadMapper.Statement(statementBinding!, snapshot),
                "كشف حساب تفصيلي " + scope.Caption, cancellationToken).ConfigureAwait(false);
        StructuredDocument document = AccountStatementFormatter.BuildDetailedDocument(snapshot, scope.Caption);
        // The document is rendered with fixed PDF layout options and with tokens built from the
        // account, caption and business date; the result also carries the template version id
        // stored on the response.
        VersionedRenderedDocument versioned = await _renderer.RenderAsync(
            "AutoReply.DetailedStatement",
            document,
            new DocumentRenderOptions(RenderOutputFormat.Pdf, 1080, 1527, "Segoe UI", 38f, 28f, 24f, 54f, 12f, false),
            DocumentTokens(selection.Account, scope.Caption, businessDate),
            cancellationToken).ConfigureAwait(false);
        RenderedDocument rendered = versioned.Rendered;
        string fileBase = "كشف حساب تفصيلي " + scope.Caption;
        // TrimStart removes any leading dot from the extension, so the name always gets exactly
        // one dot whether the renderer reports ".pdf" or "pdf".
        string fileName = SanitizeFileName(fileBase) + "." + rendered.FileExtension.TrimStart('.');
        // This hash covers the rendered file bytes and travels inside the response, separate from
        // the payload hash below.
        byte[] hash = CryptoCompat.Sha256(rendered.Bytes);
        var response = new AutoReplyDocumentResponse(
            fileBase,
            versioned.DocumentTemplateVersionId,
            fileName,
            rendered.ContentType,
            (byte)rendered.Format,
            rendered.Bytes,
            hash);
        // The payload hash depends only on request id and action code, so re-processing the same
        // request yields the same value; the "Document" segment keeps it distinct from the
        // "Response" hash that text completions use.
        byte[] responsePayloadHash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(
            $"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Document|1"));
        long responseId = await _queueStore.CompleteWithDocumentResponseAsync(request, response, responsePayloadHash, cancellationToken).ConfigureAwait(false);
        // The true flag marks a document reply and the second value is the file base name; text
        // completions return false and the reply text instead.
        return new StatementAutoReplyHandleResult(responseId, fileBase, true);
    }
    private async Task<StatementAutoReplyHandleResult> CompleteTextAsync(ClaimedAutoReplyRequest request, string text, CancellationToken cancellationToken)
    {
        // The hash is built from the request id and action code only, not from the text, so any
        // text reply for the same request hashes identically.
        byte[] hash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes($"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Response|1"));
        long responseId = await _queueStore.CompleteWithTextResponseAsync(request, text, hash, cancellationToken).ConfigureAwait(false);
        return new StatementAutoReplyHandleResult(responseId, text, false);
    }

    private static string SanitizeFileName(string value)
    {
        // Each character the platform forbids in file names becomes an underscore and surrounding
        // whitespace is trimmed; for example, "a/b " becomes "a_b".
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
    }

    /// <summary>
    /// CompanyName is always empty, and null account name or number become empty strings, so the
    /// renderer never receives a null value.
    /// </summary>
    private static IReadOnlyDictionary<string, string> DocumentTokens(AutoReplyAccountCandidate account, string caption, BusinessDate date) => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["CompanyName"] = string.Empty,
        ["BusinessDate"] = date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
        ["AccountName"] = account.AccountName ?? string.Empty,
        ["AccountNumber"] = account.AccountNumber ?? string.Empty,
        ["Caption"] = caption,
    };
}
