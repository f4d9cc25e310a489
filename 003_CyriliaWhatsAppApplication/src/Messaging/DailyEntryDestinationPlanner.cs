using System.Text.Json;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Rendering;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// Fills one daily-entry destination from the document rules of its account (and group link): the
/// winning rule's binding either names a provider template, prepared here from the snapshot, or
/// local delivery, which sends the text and, when the content mode asks for a file, the local
/// DailyEntryNotice.v1 document. A disabled rule drops the destination; an unconfigured rule, a
/// rule conflict or a template that does not fit the content mode blocks the event.
/// </summary>
public static class DailyEntryDestinationPlanner
{
    public static (DailyEntryGenerationDestination? Destination, string? BlockedReason) Plan(
        DailyEntryDestinationPolicy policy, long accountId, IEnumerable<DailyEntryDocumentRule> rules, string snapshot,
        long templateVersionId, string templateText, ResolvedDocumentTemplate? localDesign, string companyName, MoneyFormatOptions? formatOptions)
    {
        DailyEntryCandidate entry;
        using (var document = JsonDocument.Parse(snapshot))
            entry = document.RootElement.GetProperty("DailyEntry").Deserialize<DailyEntryCandidate>()!;
        DailyEntryRuleSelection selection;
        try
        {
            selection = DailyEntryDocumentRuleResolver.Resolve(rules, accountId, policy.GroupLinkId, DailyEntrySourceDocumentKey.Of(entry)!,
                entry.Amount < 0 ? DailyEntryDirection.Negative : DailyEntryDirection.Positive);
        }
        catch (InvalidOperationException exception) { return (null, exception.Message); }
        if (selection.Disabled) return (null, null);
        if (selection.Binding.IsUnconfigured) return (null, selection.Reason);
        var destination = new DailyEntryGenerationDestination(policy, templateVersionId, templateText, selection.Binding, RuleLabel: selection.Reason);
        if (selection.Binding.Method == DocumentDeliveryMethod.LocalGeneration)
            return (destination with { LocalDesign = localDesign, LocalLayoutVersion = DailyEntryDocumentBuilder.ReportCode }, null);
        try { DailyEntryTemplatePayloadMapper.ValidateContent(selection.Binding, policy.ContentMode); }
        catch (TemplateContentModeException) { return (null, "DailyEntryTemplateContentMode"); }
        // With text and file the text travels as the template's caption.
        var caption = policy.ContentMode == TransferDeliveryContentMode.TextAndFile
            ? TemplateFormatter.RenderFrozenDailyEntry(templateText, snapshot, policy.ShowBalance, companyName, formatOptions) : "";
        return (destination with
        {
            PreparedTemplate = DailyEntryTemplatePayloadMapper.Prepare(selection.Binding, snapshot, policy.ShowBalance, caption, formatOptions)
        }, null);
    }
}
