/*
 * Checks that a template delivery binding fits the chosen transfer content mode, and bindings
 * using any other method skip every check. For a template binding it reads the caption for the
 * binding's output from the revision's content manifest. It also checks whether the variables
 * schema declares message_caption with kind String. TextOnly is always refused. TextAndFile needs
 * the caption to be just the message_caption placeholder and the variable to be declared. FileOnly
 * accepts no caption, a whitespace caption, or that same managed caption.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// Derives from InvalidOperationException, so handlers for that base type also catch mode
/// mismatches.
/// </summary>
public sealed class TemplateContentModeException(string message) : InvalidOperationException(message);

public static class TemplateTransferContent
{
    public static void Validate(TemplateDeliveryBinding binding, TransferDeliveryContentMode mode)
    {
        if (binding.Method != DocumentDeliveryMethod.BelritraTemplate) return;
        binding.Validate(false);
        if (mode == TransferDeliveryContentMode.TextOnly)
            throw new TemplateContentModeException("نمط نص فقط لا يتوافق مع قالب مستند. اختر الطريقة القديمة للنص أو غيّر نمط المحتوى إلى ملف أو نص مع ملف.");
        if (mode is not TransferDeliveryContentMode.TextAndFile and not TransferDeliveryContentMode.FileOnly)
            throw new ArgumentException("Unknown content mode.");
        using var manifest = JsonDocument.Parse(binding.Revision.ContentManifestJson);
        // Outputs are keyed by the enum member's name. A missing outputs object or key throws.
        var output = manifest.RootElement.GetProperty("outputs").GetProperty(binding.Output!.Value.ToString());
        var caption = output.TryGetProperty("caption", out var c) ? c.GetString() : null;
        // Surrounding whitespace is allowed, so "  {{ message_caption }} " counts as managed,
        // while any other text around it does not.
        var hasManagedCaption = caption is not null && Regex.IsMatch(
            caption,
            @"^\s*\{\{\s*message_caption\s*\}\}\s*$",
            RegexOptions.CultureInvariant);
        using var variables = JsonDocument.Parse(binding.Revision.VariablesSchemaJson);
        var captionField = variables.RootElement.TryGetProperty("message_caption", out var field)
            && field.TryGetProperty("kind", out var kind)
            && kind.GetString() == "String";
        if (mode == TransferDeliveryContentMode.TextAndFile && !(hasManagedCaption && captionField))
            throw new TemplateContentModeException("نمط نص مع ملف يتطلب قالبًا يستخدم متغير message_caption المعلن بوصفه التعليق.");
        // A whitespace-only caption counts as no caption, so FileOnly accepts it without a managed
        // caption.
        if (mode == TransferDeliveryContentMode.FileOnly && !string.IsNullOrWhiteSpace(caption) && !(hasManagedCaption && captionField))
            throw new TemplateContentModeException("نمط ملف فقط يتطلب قالبًا بلا تعليق ثابت أو قالبًا يدعم تفريغ message_caption.");
    }
}
