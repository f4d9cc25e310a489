/*
 * Turns a frozen daily-entry snapshot into one rendered notice attachment plus its SHA-256 hash.
 * The snapshot JSON is read twice. DailyEntryDocumentBuilder reads it to build the document, and
 * this method parses it again to fill the design's placeholder tokens. The payload must therefore
 * hold a DailyEntry object with a BusinessDate. Rendering uses the frozen path of the versioned
 * renderer with a fixed 1080 by 1527 layout.
 */
using System.Globalization;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;
/// <summary>
/// Renders and hashes a frozen daily-entry notice. The caller owns appending the
/// encrypted bytes to the canonical attachment manifest; this type has no storage,
/// router or provider dependency and therefore cannot accept provider data.
/// </summary>
public sealed class RenderDailyEntryAttachmentsUseCase
{
    /// <summary>
    /// The limit is 10,485,760 bytes. The size check after rendering also rejects empty output.
    /// </summary>
    public const int MaximumBytes = 10 * 1024 * 1024;

    private readonly VersionedDocumentRenderer _renderer;

    public RenderDailyEntryAttachmentsUseCase(VersionedDocumentRenderer renderer)
    {
        _renderer = renderer;
    }

    public async Task<DailyEntryRenderedAttachment> ExecuteAsync(
        DailyEntryGenerationContext context,
        DailyEntryGenerationDestination destination,
        CancellationToken ct)
    {
        // Only the v1 layout string passes this check. Any other value, including null, throws
        // before any parsing or rendering starts.
        if (destination.LocalLayoutVersion != "DailyEntryNotice.v1")
            throw new ArgumentException("Unknown frozen DailyEntry local layout.");

        var document = DailyEntryDocumentBuilder.Build(
            context.SnapshotPayload,
            destination.Policy.ShowBalance,
            context.CompanyName);
        using var json = JsonDocument.Parse(context.SnapshotPayload);
        // GetProperty throws if DailyEntry or BusinessDate is missing, and GetDateTime throws if
        // BusinessDate is not a parsable date. The invariant year-month-day format keeps the token
        // the same whatever the current culture is.
        var row = json.RootElement.GetProperty("DailyEntry");
        // AccountName and AccountNumber are optional and fall back to an empty string. Caption is
        // always empty for this notice.
        var tokens = new Dictionary<string, string>
        {
            ["CompanyName"] = context.CompanyName ?? "",
            ["BusinessDate"] = row.GetProperty("BusinessDate").GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["AccountName"] = JsonValue(row, "AccountName"),
            ["AccountNumber"] = JsonValue(row, "AccountNumber"),
            ["Caption"] = ""
        };

        var rendered = await _renderer.RenderFrozenAsync(
                destination.LocalDesign,
                document,
                new DocumentRenderOptions(
                    destination.Policy.RenderFormat,
                    1080,
                    1527,
                    "Thmanyah",
                    38f,
                    28f,
                    24f,
                    54f,
                    12f,
                    true),
                tokens,
                ct)
            .ConfigureAwait(false);
        // The pattern rejects a zero-length render and anything over MaximumBytes. For example,
        // 10,485,761 bytes throws, while exactly 10,485,760 passes.
        if (rendered.Rendered.Bytes.Length is 0 or > MaximumBytes)
            throw new ArgumentException("DailyEntry attachment exceeds the supported size.");
        // The name takes its extension from the renderer. If the renderer reports ".png", the file
        // is named daily-entry.png. The hash covers exactly the bytes that were size-checked.
        return new(
            "daily-entry" + rendered.Rendered.FileExtension,
            rendered,
            CryptoCompat.Sha256(rendered.Rendered.Bytes));
    }

    /// <summary>
    /// JsonElement.ToString gives a string value without quotes and a number as its raw JSON text,
    /// so a numeric AccountNumber still becomes a token.
    /// </summary>
    private static string JsonValue(JsonElement row, string name)
        => row.TryGetProperty(name, out var value) ? value.ToString() : "";
}
