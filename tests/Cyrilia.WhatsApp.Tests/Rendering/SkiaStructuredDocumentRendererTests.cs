/*
 * Renders StructuredDocument values with SkiaStructuredDocumentRenderer into PNG and checks the
 * image size, that content adds bytes, and how overflow is handled when RequireCompleteContent is
 * set. The shared statement mixes Arabic and Latin text with digits in its title, field and table.
 */
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Rendering;
using SkiaSharp;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Rendering;

public class SkiaStructuredDocumentRendererTests
{
    /// <summary>
    /// Mixes right-to-left and left-to-right text, dates and a currency suffix in one title, one
    /// section field and one table row.
    /// </summary>
    private static readonly StructuredDocument Statement = new(
        "كشف حساب Statement", "Cyrilia",
        [new DocumentSection("الحساب", [new DocumentField("الاسم", "أحمد Ahmed 2025")])],
        [new DocumentTable(["التاريخ", "Amount"], [["2025-01-01", "100.00 ر.ي"]])],
        "Footer");

    [Fact]
    public async Task Png_has_the_page_size_and_grows_with_the_content()
    {
        var options = new DocumentRenderOptions(RenderOutputFormat.Png, PixelWidth: 600, PixelHeight: 900);
        var renderer = new SkiaStructuredDocumentRenderer();

        var full = await renderer.RenderAsync(Statement, options, CancellationToken.None);
        var titleOnly = await renderer.RenderAsync(new StructuredDocument("كشف", null, [], [], null), options, CancellationToken.None);

        // Decoding the PNG shows the image is the requested 600 by 900 page, not sized to the
        // content.
        using var bitmap = SKBitmap.Decode(full.Bytes);
        Assert.Equal("image/png", full.ContentType);
        Assert.Equal((600, 900), (bitmap.Width, bitmap.Height));
        // Byte count stands in for drawn content: the full statement must encode larger than a
        // page with only a title.
        Assert.True(full.Bytes.Length > titleOnly.Bytes.Length);
    }

    [Fact]
    public async Task Content_that_does_not_fit_throws_when_complete_content_is_required()
    {
        // A 300 by 200 page is too small for the statement, so with complete content required the
        // renderer throws DocumentOverflowException.
        var options = new DocumentRenderOptions(RenderOutputFormat.Png, PixelWidth: 300, PixelHeight: 200, RequireCompleteContent: true);
        await Assert.ThrowsAsync<DocumentOverflowException>(() =>
            new SkiaStructuredDocumentRenderer().RenderAsync(Statement, options, CancellationToken.None));
    }

    [Fact]
    public async Task Table_whose_last_row_ends_just_above_the_bottom_margin_renders_whole()
    {
        // On a 360-pixel page the two rows end less than one row height above the bottom margin.
        var document = new StructuredDocument("كشف", null, [], [new DocumentTable(["A", "B"], [["1", "2"], ["3", "4"]])], null);
        // With RequireCompleteContent set, this near-margin case must not be treated as overflow,
        // so the render has to succeed with bytes.
        var options = new DocumentRenderOptions(RenderOutputFormat.Png, PixelWidth: 600, PixelHeight: 360, RequireCompleteContent: true);
        var rendered = await new SkiaStructuredDocumentRenderer().RenderAsync(document, options, CancellationToken.None);
        Assert.NotEmpty(rendered.Bytes);
    }
}
