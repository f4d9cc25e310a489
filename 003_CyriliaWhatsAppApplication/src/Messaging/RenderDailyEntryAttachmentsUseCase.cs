/*
 * Builds a DailyEntry notice from a stored JSON snapshot, renders it with a fixed layout through
 * the versioned renderer, and returns the file with its SHA-256 hash. The snapshot is parsed
 * twice: once by the document builder and once here to read placeholder values from its
 * "DailyEntry" object. Only the "DailyEntryNotice.v1" layout is accepted, and empty or oversized
 * output is rejected.
 */
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// Renders the frozen DailyEntry notice from its persisted snapshot payload and
/// execution destination. The destination policy decides whether the balance is shown.
/// </summary>
public sealed class RenderDailyEntryAttachmentsUseCase
{
    private readonly VersionedDocumentRenderer Renderer;
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes, the largest rendered output this use case returns.
    /// </summary>
    public const int MaximumBytes = 10 * 1024 * 1024;

    public RenderDailyEntryAttachmentsUseCase(VersionedDocumentRenderer renderer)
    {
        Renderer = renderer;
    }

    public async Task<DailyEntryRenderedAttachment> ExecuteAsync(
        DailyEntryGenerationContext context,
        DailyEntryGenerationDestination destination,
        CancellationToken ct)
    {
        // Any other layout version throws before the snapshot is parsed or anything is rendered.
        if (destination.LocalLayoutVersion != "DailyEntryNotice.v1")
            throw new ArgumentException("Unknown frozen DailyEntry local layout.");

        var document = DailyEntryDocumentBuilder.BuildFrozen(context.SnapshotPayload, destination.Policy.ShowBalance, context.CompanyName, context.FormatOptions);
        using var json = JsonDocument.Parse(context.SnapshotPayload);
        // GetProperty throws when "DailyEntry" is missing, and BusinessDate must be present and
        // parseable as a date or GetDateTime throws; the date is then written as year-month-day
        // with invariant culture.
        var row = json.RootElement.GetProperty("DailyEntry");
        var placeholders = new Dictionary<string, string>
        {
            ["CompanyName"] = context.CompanyName ?? "",
            ["BusinessDate"] = row.GetProperty("BusinessDate").GetDateTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["AccountName"] = Text(row, "AccountName"),
            ["AccountNumber"] = Text(row, "AccountNumber"),
            ["Caption"] = "",
        };

        var rendered = await Renderer.RenderFrozenAsync(
            destination.LocalDesign,
            document,
            new DocumentRenderOptions(destination.Policy.RenderFormat, 1080, 1527, "Thmanyah", 38, 28, 24, 54, 12, true),
            placeholders,
            ct).ConfigureAwait(false);

        // Zero-length output is rejected with the same exception as output over MaximumBytes.
        if (rendered.Rendered.Bytes.Length == 0 || rendered.Rendered.Bytes.LongLength > MaximumBytes)
            throw new ArgumentException("DailyEntry attachment exceeds the supported size.");
        return new DailyEntryRenderedAttachment("daily-entry" + rendered.Rendered.FileExtension, rendered, CryptoCompat.Sha256(rendered.Rendered.Bytes));
    }

    /// <summary>
    /// A missing property yields an empty string, so absent account fields render as blank
    /// placeholders rather than failing.
    /// </summary>
    private static string Text(JsonElement e, string n) => e.TryGetProperty(n, out var v) ? v.ToString() : "";
}
