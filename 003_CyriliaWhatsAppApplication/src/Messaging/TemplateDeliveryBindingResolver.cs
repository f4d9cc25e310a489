/*
 * Loads the stored delivery binding for a producer key and document kind. A missing or
 * unconfigured binding raises TemplateBindingNotReadyException; otherwise the binding is validated
 * and returned.
 */
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed class TemplateBindingNotReadyException : InvalidOperationException { public TemplateBindingNotReadyException():base("لم يكتمل ربط قالب الإرسال لهذا النوع؛ اختر قالبًا منشورًا متوافقًا."){} }
public sealed class TemplateBindingConcurrencyException : InvalidOperationException { public TemplateBindingConcurrencyException():base("تغيّر إعداد القالب؛ أعد تحميله قبل الحفظ."){} }

public sealed class TemplateDeliveryBindingResolver
{
    private readonly ITemplateDeliveryBindingStore store;
    public TemplateDeliveryBindingResolver(ITemplateDeliveryBindingStore store) { this.store = store; }
    public async Task<StoredTemplateDeliveryBinding> ResolveAsync(TemplateProducerKey key, ManualTemplateDocumentKind type, CancellationToken ct)
    {
        // The key is validated before any store read, so a malformed key fails without touching
        // the store.
        key.Validate();
        var stored=await store.ReadAsync(key,type,true,ct).ConfigureAwait(false);
        if(stored is null || stored.Binding.IsUnconfigured) throw new TemplateBindingNotReadyException();
        // Validation runs only after the unconfigured check, so an unconfigured binding surfaces
        // as not-ready rather than as a validation error.
        stored.Binding.Validate(false); return stored;
    }
}
