/*
 * Checks that a template binding's output caption fits the chosen transfer content mode; bindings
 * using any other delivery method return without checks.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TemplateTransferContent
{
    public static void Validate(TemplateDeliveryBinding binding, TransferDeliveryContentMode mode)
    {
        if (binding.Method != DocumentDeliveryMethod.BelritraTemplate) return;
        binding.Validate(false);
        if (mode == TransferDeliveryContentMode.TextOnly)
            throw new TemplateContentModeException("نمط نص فقط لا يتوافق مع قالب مستند. اختر الطريقة القديمة للنص أو غيّر نمط المحتوى إلى ملف أو نص مع ملف.");
        // Template bindings reject text-only content, and any mode other than the two file modes
        // is refused as unknown.
        if (mode is not (TransferDeliveryContentMode.TextWithFile or TransferDeliveryContentMode.FileOnly))
            throw new ArgumentException("Unknown content mode.");
        using var manifest = System.Text.Json.JsonDocument.Parse(binding.Revision.ContentManifestJson);
        var definition = manifest.RootElement.GetProperty("outputs").GetProperty(binding.Output.Value.ToString());
        string? caption = definition.TryGetProperty("caption", out var item) ? item.GetString() : null;
        // A caption counts as fixed only when its whole text is one {{ message_caption }}
        // placeholder with optional whitespace, so "Total: {{message_caption}}" does not qualify.
        bool fixedCaption = caption is not null && System.Text.RegularExpressions.Regex.IsMatch(caption, @"^\s*\{\{\s*message_caption\s*\}\}\s*$");
        using var variables = System.Text.Json.JsonDocument.Parse(binding.Revision.VariablesSchemaJson);
        // The variables schema must also declare message_caption with kind String.
        bool variable = variables.RootElement.TryGetProperty("message_caption", out var definition2) && definition2.TryGetProperty("kind", out var kind) && kind.GetString() == nameof(Cyrilia.WhatsApp.Provider.Abstractions.ProviderTemplateVariableKind.String);
        if (mode == TransferDeliveryContentMode.TextWithFile && (!fixedCaption || !variable))
            throw new TemplateContentModeException("نمط نص مع ملف يتطلب قالبًا يستخدم متغير message_caption المعلن بوصفه التعليق.");
        // FileOnly accepts an absent or blank caption; otherwise it needs the same
        // placeholder-plus-declaration pair that TextWithFile always needs.
        if (mode == TransferDeliveryContentMode.FileOnly && !string.IsNullOrWhiteSpace(caption) && (!fixedCaption || !variable))
            throw new TemplateContentModeException("نمط ملف فقط يتطلب قالبًا بلا تعليق ثابت أو قالبًا يدعم تفريغ message_caption.");
    }
}

/// <summary>
/// Deriving from InvalidOperationException lets callers tell content-mode mismatches apart from the
/// ArgumentException raised for unknown modes.
/// </summary>
public sealed class TemplateContentModeException : InvalidOperationException
{
    public TemplateContentModeException(string message) : base(message) { }
}
