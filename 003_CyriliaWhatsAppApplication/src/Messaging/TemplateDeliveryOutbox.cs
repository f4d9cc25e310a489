/*
 * Defines how a producer's template delivery binding is keyed, checked and resolved, and how a
 * provider status report becomes a delivery disposition. A binding either uses local generation
 * with no remote selection, or pins a provider template, revision, output and mapping version.
 * OutputFor picks an output that the revision's manifest enables. TemplateDeliveryBindingResolver
 * reads a stored binding through the store port, rejects a missing or unconfigured one as not
 * ready, and fully validates the rest before returning it. TemplateDeliveryPolicy maps status
 * fields to Waiting, Sent, Failed or NeedsAttention.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.Security.Cryptography;

public sealed record TemplateProducerKey(TemplateProducerKind Kind, long Id)
{
    /// <summary>
    /// TypeDefault keys must carry Id 0. Every other kind needs a positive Id. An undefined kind is
    /// rejected either way.
    /// </summary>
    public void Validate() { if (!Enum.IsDefined(typeof(TemplateProducerKind), Kind) || (Kind == TemplateProducerKind.TypeDefault ? Id != 0 : Id <= 0)) throw new ArgumentException("Invalid template producer key."); }
}

public sealed record TemplateDeliveryBinding(ManualTemplateDocumentKind DocumentType, DocumentDeliveryMethod Method,
    ProviderTemplateItem? Template = null, ProviderTemplateRevision? Revision = null,
    ProviderTemplateOutputType? Output = null, string? MappingVersion = null)
{
    public const string MappingV1 = "cyrilia-financial-v1";
    public const string DailyEntryMappingV1 = "cyrilia-daily-entry-v1";
    /// <summary>
    /// Daily-entry notices get their own mapping version and every other kind gets the financial
    /// one. Validate compares MappingVersion to this value exactly, so a binding stored with any
    /// other string is rejected.
    /// </summary>
    public static string MappingFor(ManualTemplateDocumentKind type) => type == ManualTemplateDocumentKind.DailyEntryNotice ? DailyEntryMappingV1 : MappingV1;
    /// <summary>
    /// Produces the unconfigured shape: BelritraTemplate with all four selection fields null.
    /// IsUnconfigured reports true for it, and Validate accepts it only when allowUnconfigured is
    /// set.
    /// </summary>
    public static TemplateDeliveryBinding New(ManualTemplateDocumentKind type) => new(type, DocumentDeliveryMethod.BelritraTemplate, null, null, null, null);
    public static TemplateDeliveryBinding Local(ManualTemplateDocumentKind type) => new(type, DocumentDeliveryMethod.LocalGeneration, null, null, null, null);
    /// <summary>
    /// The output a newly pinned revision is bound with: the current one while the revision's
    /// manifest still enables it, else the first it enables of Pdf, Image and (daily-entry notices
    /// only) Text; null when it enables none of them.
    /// </summary>
    public static ProviderTemplateOutputType? OutputFor(ManualTemplateDocumentKind type, ProviderTemplateItem template, ProviderTemplateRevision revision, ProviderTemplateOutputType? current) =>
        new[] { current, ProviderTemplateOutputType.Pdf, ProviderTemplateOutputType.Image, ProviderTemplateOutputType.Text }.FirstOrDefault(output =>
            output is { } value && (value != ProviderTemplateOutputType.Text || type == ManualTemplateDocumentKind.DailyEntryNotice) && Enables(template, revision, value));
    /// <summary>
    /// Turns the validator's ArgumentException or JsonException into false so OutputFor can probe
    /// each candidate in turn; other exceptions still propagate.
    /// </summary>
    private static bool Enables(ProviderTemplateItem template, ProviderTemplateRevision revision, ProviderTemplateOutputType output)
    {
        try { TemplateVariablesInputValidator.ValidateSelection(template, revision, output); return true; }
        catch (Exception exception) when (exception is ArgumentException or System.Text.Json.JsonException) { return false; }
    }
    /// <summary>
    /// True only for the BelritraTemplate method with all four fields null, so a local binding is
    /// never unconfigured.
    /// </summary>
    public bool IsUnconfigured => Method == DocumentDeliveryMethod.BelritraTemplate && Template is null && Revision is null && Output is null && MappingVersion is null;

    public void Validate(bool allowUnconfigured = false)
    {
        if (!Enum.IsDefined(typeof(ManualTemplateDocumentKind), DocumentType) || !Enum.IsDefined(typeof(DocumentDeliveryMethod), Method)) throw new ArgumentException("Unknown document type or delivery method.");
        // Local delivery returns early. It must carry no selection fields at all, and no template
        // checks run for it.
        if (Method == DocumentDeliveryMethod.LocalGeneration) { if (Template is not null || Revision is not null || Output is not null || MappingVersion is not null) throw new ArgumentException("Local delivery cannot retain a remote selection."); return; }
        if (allowUnconfigured && IsUnconfigured) return;
        // Text output is accepted only for DailyEntryNotice; every other document type needs Pdf
        // or Image. The template name must be non-blank and at most 128 characters.
        if (Template is null || Revision is null || Output is null || MappingVersion != MappingFor(DocumentType) || string.IsNullOrWhiteSpace(Template.Name) || Template.Name.Length > 128 || (Output is not (ProviderTemplateOutputType.Pdf or ProviderTemplateOutputType.Image) && !(DocumentType == ManualTemplateDocumentKind.DailyEntryNotice && Output == ProviderTemplateOutputType.Text))) throw new ArgumentException("Complete published selection and supported mapping are required.");
        TemplateVariablesInputValidator.ValidateSelection(Template, Revision, Output.Value);
        TemplateVariablesInputValidator.ValidateSchema(Revision.VariablesSchemaJson);
        // The layout resolved from the revision and output must map back to the binding's own
        // document type. A ManualTemplateDataException is rethrown as ArgumentException, so
        // callers of Validate see one exception type.
        try { if (ManualTemplateDataPreparer.ResolveKind(Revision, Output.Value) != DocumentType) throw new ArgumentException("Template layout does not match the document type."); }
        catch (ManualTemplateDataException) { throw new ArgumentException("Unsupported template layout."); }
    }
    /// <summary>
    /// String formatting of a binding yields only fixed text, so the template selection does not
    /// appear in logs.
    /// </summary>
    public override string ToString() => "TemplateDeliveryBinding [content redacted]";
}
public sealed record StoredTemplateDeliveryBinding(TemplateProducerKey Producer, TemplateDeliveryBinding Binding, string RowVersion);
public sealed class TemplateBindingNotReadyException : InvalidOperationException { public TemplateBindingNotReadyException() : base("لم يكتمل ربط قالب الإرسال لهذا النوع؛ اختر قالبًا منشورًا متوافقًا.") { } }
public sealed class TemplateBindingConcurrencyException : InvalidOperationException { public TemplateBindingConcurrencyException() : base("تغيّر إعداد القالب؛ أعد تحميله قبل الحفظ.") { } }
public sealed class TemplateDeliveryBindingResolver
{
    private Ports.ITemplateDeliveryBindingStore _store;
    public TemplateDeliveryBindingResolver(Ports.ITemplateDeliveryBindingStore store) => _store = store;
    public async Task<StoredTemplateDeliveryBinding> ResolveAsync(TemplateProducerKey key, ManualTemplateDocumentKind type, CancellationToken ct)
    {
        // The key is checked before the store is read, so an invalid key throws ArgumentException
        // without touching the store.
        key.Validate(); var stored = await _store.ReadAsync(key, type, true, ct).ConfigureAwait(false);
        // An unconfigured binding counts as not ready rather than invalid. A configured one goes
        // through the full Validate without allowUnconfigured, so an unsupported output or
        // mismatched mapping throws ArgumentException.
        if (stored is null || stored.Binding.IsUnconfigured) throw new TemplateBindingNotReadyException();
        stored.Binding.Validate();
        return stored;
    }
}

public static class TemplateDeliveryPolicy
{
    public static TemplateDeliveryDisposition Classify(TemplateStatusResult status)
    {
        Guard.NotNull(status, nameof(status));
        // A failed call, an empty request id, a revision below 1 or any HTTP status other than 200
        // is NeedsAttention before any other field is read.
        if (!status.Success || status.RequestId == Guid.Empty || status.TemplateRevision < 1 || status.HttpStatusCode != 200) return TemplateDeliveryDisposition.NeedsAttention;
        // Once the status is Enqueued with a non-empty outgoing id, DeliveryStatus decides the
        // result. For example, DeliveryStatus 2 gives Sent, 3 gives Failed and 7 gives
        // NeedsAttention.
        if (status.PreparationStatus == "Enqueued" && status.OutgoingMessageId is { } outgoingMessageId && outgoingMessageId != Guid.Empty)
            return status.DeliveryStatus switch { null or 0 or 1 => TemplateDeliveryDisposition.Waiting, 2 => TemplateDeliveryDisposition.Sent, 3 => TemplateDeliveryDisposition.Failed, _ => TemplateDeliveryDisposition.NeedsAttention };
        // Outside that case, any delivery status or outgoing id is inconsistent. For example,
        // Enqueued with an empty outgoing id lands here as NeedsAttention, while Enqueued with
        // neither field set falls to the default arm below.
        if (status.DeliveryStatus is not null || status.OutgoingMessageId is not null) return TemplateDeliveryDisposition.NeedsAttention;
        return status.PreparationStatus switch
        {
            "PendingPreparation" or "Preparing" or "Prepared" => TemplateDeliveryDisposition.Waiting,
            "PreparationFailed" or "EnqueueFailed" or "Expired" => TemplateDeliveryDisposition.Failed,
            _ => TemplateDeliveryDisposition.NeedsAttention,
        };
    }
}
public sealed record TemplateExecutionOptions(TimeSpan LeaseDuration, string? DefaultSessionId = null);
/// <summary>
/// Every counter defaults to zero, so a caller sets only the ones it tallies.
/// </summary>
public sealed record TemplateDispatchResult(int Submitted = 0, int Waiting = 0, int Sent = 0, int Failed = 0, int NeedsAttention = 0, int LeaseLost = 0);
