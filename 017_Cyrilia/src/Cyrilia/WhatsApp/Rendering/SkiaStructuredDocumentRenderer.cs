/*
 * Renders a StructuredDocument to PNG or PDF bytes by drawing the title, subtitle, sections,
 * tables and footer from top to bottom onto a Skia canvas. Both output paths share DrawDocument,
 * which moves one vertical cursor down the page and right-aligns every text line against the right
 * margin. Each line is split into directional runs, shaped with HarfBuzz, and placed from right to
 * left, so mixed Arabic or Hebrew text with Latin text or digits keeps a readable order. When
 * RequireCompleteContent is set, text that runs past its margins or its table cell throws
 * DocumentOverflowException instead of being drawn past them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Cyrilia.WhatsApp.Rendering;

public sealed class SkiaStructuredDocumentRenderer : IDocumentRenderer
{
    /// <summary>
    /// Rendering runs synchronously, and the result is wrapped in an already completed task.
    /// Cancellation is observed only here and between sections and tables.
    /// </summary>
    public Task<RenderedDocument> RenderAsync(
        StructuredDocument document,
        DocumentRenderOptions options,
        CancellationToken cancellationToken)
    {
        Guard.NotNull(document, nameof(document));
        Guard.NotNull(options, nameof(options));
        cancellationToken.ThrowIfCancellationRequested();

        // Any format other than Png or Pdf throws before anything is drawn.
        var output = options.Format switch
        {
            RenderOutputFormat.Png => RenderPng(document, options, cancellationToken),
            RenderOutputFormat.Pdf => RenderPdf(document, options, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(options.Format))
        };
        return Task.FromResult(output);
    }

    private static RenderedDocument RenderPng(
        StructuredDocument document,
        DocumentRenderOptions options,
        CancellationToken cancellationToken)
    {
        // The surface is exactly PixelWidth by PixelHeight, so anything drawn beyond those bounds
        // is cut off in the PNG.
        using var surface = SKSurface.Create(new SKImageInfo(options.PixelWidth, options.PixelHeight, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("Unable to create Skia PNG surface.");
        DrawDocument(surface.Canvas, document, options, cancellationToken);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("Unable to encode PNG output.");
        return new RenderedDocument(RenderOutputFormat.Png, "image/png", ".png", data.ToArray(), options.PixelWidth, options.PixelHeight);
    }

    /// <summary>
    /// PDF pages are sized in points, while the layout is in pixels. The canvas is scaled so
    /// DrawDocument can use the same pixel coordinates as the PNG path.
    /// </summary>
    private static RenderedDocument RenderPdf(
        StructuredDocument document,
        DocumentRenderOptions options,
        CancellationToken cancellationToken)
    {
        using var stream = new MemoryStream();
        using var pdf = SKDocument.CreatePdf(stream)
            ?? throw new InvalidOperationException("Unable to create Skia PDF document.");
        // The factor 0.75 maps pixels at 96 per inch to points at 72 per inch. For example, a 1080
        // by 1350 pixel layout becomes an 810 by 1012.5 point page.
        const float pdfToPixelScale = 0.75f;
        var widthPoints = options.PixelWidth * pdfToPixelScale;
        var heightPoints = options.PixelHeight * pdfToPixelScale;
        var canvas = pdf.BeginPage(widthPoints, heightPoints);
        // Save and Restore bracket the scale so it applies only to this page's drawing.
        canvas.Save();
        canvas.Scale(pdfToPixelScale, pdfToPixelScale);
        DrawDocument(canvas, document, options, cancellationToken);
        canvas.Restore();
        pdf.EndPage();
        // The document is closed before ToArray so the stream holds the finished PDF. The returned
        // size still reports pixels, not points.
        pdf.Close();
        return new RenderedDocument(RenderOutputFormat.Pdf, "application/pdf", ".pdf", stream.ToArray(), options.PixelWidth, options.PixelHeight);
    }

    /// <summary>
    /// Draws all content from top to bottom. The variable y is a running cursor passed to every
    /// helper, and each helper moves it past what it draws.
    /// </summary>
    private static void DrawDocument(
        SKCanvas canvas,
        StructuredDocument document,
        DocumentRenderOptions options,
        CancellationToken cancellationToken)
    {
        canvas.Clear(SKColors.White);
        // One typeface and one shaper serve every text draw in the document, and they are disposed
        // when drawing ends.
        using var typeface = CreateTypeface(options.FontFamily);
        using var shaper = new SKShaper(typeface);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.Black
        };

        // The title is always drawn. An empty title still advances y by one line.
        var y = options.Margin;
        DrawRightText(canvas, shaper, typeface, paint, document.Title, options.PixelWidth - options.Margin, ref y, options.TitleFontSize, options.LineSpacing, options);
        if (!string.IsNullOrWhiteSpace(document.Subtitle))
        {
            DrawRightText(canvas, shaper, typeface, paint, document.Subtitle!, options.PixelWidth - options.Margin, ref y, options.BodyFontSize, options.LineSpacing, options);
        }

        // Fixed gaps of 12 above and 24 below the rule separate the header from the body.
        y += 12;
        DrawHorizontalRule(canvas, options, y);
        y += 24;

        foreach (var section in document.Sections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(section.Heading))
            {
                DrawRightText(canvas, shaper, typeface, paint, section.Heading!, options.PixelWidth - options.Margin, ref y, options.HeadingFontSize, options.LineSpacing, options);
            }

            foreach (var field in section.Fields)
            {
                // Emphasized fields use the heading size for both the label and the value.
                DrawField(canvas, shaper, typeface, paint, field, options.PixelWidth - options.Margin, ref y, field.Emphasize ? options.HeadingFontSize : options.BodyFontSize, options.LineSpacing, options);
            }
            y += 12;
        }

        foreach (var table in document.Tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            y = DrawTable(canvas, shaper, typeface, paint, table, options, y);
            y += 18;
        }

        if (!string.IsNullOrWhiteSpace(document.Footer))
        {
            // The footer is pushed down to at least 80 above the bottom margin. For example,
            // PixelHeight 1350 and Margin 40 put its rule at 1230. If the content already ran
            // lower, the footer follows the content instead.
            y = Math.Max(y, options.PixelHeight - options.Margin - 80);
            DrawHorizontalRule(canvas, options, y);
            y += 22;
            DrawRightText(canvas, shaper, typeface, paint, document.Footer!, options.PixelWidth - options.Margin, ref y, options.BodyFontSize, options.LineSpacing, options);
        }
    }

    /// <summary>
    /// A family name that contains Thmanyah, in any letter case, loads the font embedded in this
    /// assembly. If that resource or typeface cannot be loaded, or the name is different, the
    /// system family is tried and then Skia's default typeface.
    /// </summary>
    private static SKTypeface CreateTypeface(string fontFamily)
    {
        if (fontFamily.IndexOf("Thmanyah", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            using var stream = typeof(SkiaStructuredDocumentRenderer).Assembly
                .GetManifestResourceStream("Cyrilia.WhatsApp.Rendering.Assets.Fonts.thmanyahsans-Regular.otf");
            if (stream is not null)
            {
                var thmanyah = SKTypeface.FromStream(stream);
                if (thmanyah is not null)
                {
                    return thmanyah;
                }
            }
        }
        return SKTypeface.FromFamilyName(fontFamily)
               ?? SKTypeface.Default;
    }

    /// <summary>
    /// The label appears only on the first line, at the right edge, and the value continues to its
    /// left from where the label ended. A null value still produces one empty line that advances y.
    /// </summary>
    private static void DrawField(
        SKCanvas canvas,
        SKShaper shaper,
        SKTypeface typeface,
        SKPaint paint,
        DocumentField field,
        float right,
        ref float y,
        float fontSize,
        float spacing,
        DocumentRenderOptions options)
    {
        using var font = new SKFont(typeface, fontSize);
        var lines = (field.Value ?? string.Empty).Replace("\r", string.Empty).Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // y is advanced before drawing so that it becomes this line's baseline. Spacing is
            // added after the line is drawn.
            y += fontSize;
            var runRight = right;
            if (i == 0 && !string.IsNullOrWhiteSpace(field.Label))
            {
                runRight = DrawDirectionalRunsRightAligned(canvas, shaper, font, paint, $"{field.Label!.Trim()}: ", runRight, y);
            }
            var left = DrawDirectionalRunsRightAligned(canvas, shaper, font, paint, lines[i], runRight, y);
            // The check runs after drawing. Without RequireCompleteContent, text that extends past
            // the left margin or below the bottom margin is kept.
            if (options.RequireCompleteContent &&
                (left < options.Margin || y > options.PixelHeight - options.Margin))
            {
                throw new DocumentOverflowException();
            }
            y += spacing;
        }
    }

    /// <summary>
    /// Draws a grid with equal-width columns between the margins and returns the y below the last
    /// row drawn. A table with no columns is skipped without moving y.
    /// </summary>
    private static float DrawTable(
        SKCanvas canvas,
        SKShaper shaper,
        SKTypeface typeface,
        SKPaint paint,
        DocumentTable table,
        DocumentRenderOptions options,
        float y)
    {
        if (table.Columns.Count == 0)
        {
            return y;
        }
        var tableLeft = options.Margin;
        // For example, PixelWidth 1080, Margin 40 and 4 columns give columns 250 wide.
        var columnWidth = (options.PixelWidth - options.Margin - tableLeft) / table.Columns.Count;
        var rowHeight = options.BodyFontSize + 28;
        using var borderPaint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(210, 210, 210),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1
        };

        // The header row uses a font one size larger and is not checked against the bottom margin.
        DrawTableRow(canvas, shaper, typeface, paint, borderPaint, table.Columns, options, tableLeft, y, columnWidth, rowHeight, true);
        y += rowHeight;
        var remainingRows = table.Rows.Count;
        foreach (var row in table.Rows)
        {
            // Rows are padded with empty cells or cut to the column count, so each row draws
            // exactly one cell per column.
            var visibleCells = Enumerable.Range(0, table.Columns.Count)
                .Select(i => i < row.Count ? row[i] : string.Empty)
                .ToArray();
            DrawTableRow(canvas, shaper, typeface, paint, borderPaint, visibleCells, options, tableLeft, y, columnWidth, rowHeight, false);
            y += rowHeight;
            // The check runs after a row is drawn and reserves room for one more row while rows
            // remain, so the last row that fits is still drawn before stopping or throwing.
            remainingRows--;
            // For example, PixelHeight 1350, Margin 40 and a rowHeight of 52 stop once y passes
            // 1258 while rows remain, or 1310 after the last row.
            if (y > options.PixelHeight - options.Margin - (remainingRows > 0 ? rowHeight : 0))
            {
                // Without RequireCompleteContent, the remaining rows are dropped and the table
                // ends at the current y.
                if (!options.RequireCompleteContent)
                {
                    break;
                }
                throw new DocumentOverflowException();
            }
        }
        return y;
    }

    /// <summary>
    /// Draws one row of bordered cells. The bold flag only raises the font size by one and keeps
    /// the same typeface.
    /// </summary>
    private static void DrawTableRow(
        SKCanvas canvas,
        SKShaper shaper,
        SKTypeface typeface,
        SKPaint paint,
        SKPaint borderPaint,
        IReadOnlyList<string> cells,
        DocumentRenderOptions options,
        float left,
        float top,
        float columnWidth,
        float rowHeight,
        bool bold)
    {
        for (var i = 0; i < cells.Count; i++)
        {
            var rect = new SKRect(left + i * columnWidth, top, left + (i + 1) * columnWidth, top + rowHeight);
            canvas.DrawRect(rect, borderPaint);
            // Adding 0.35 of the font size to the cell's middle places the baseline so the text
            // sits roughly centred vertically.
            var baseline = rect.MidY + options.BodyFontSize * 0.35f;
            using var font = new SKFont(typeface, bold ? options.BodyFontSize + 1 : options.BodyFontSize);
            // Text is inset 10 from each side of the cell. Only horizontal overflow is checked
            // here, because the row height is fixed.
            var textRight = DrawDirectionalRunsRightAligned(canvas, shaper, font, paint, cells[i] ?? string.Empty, rect.Right - 10, baseline);
            if (options.RequireCompleteContent && textRight < rect.Left + 10)
            {
                throw new DocumentOverflowException();
            }
        }
    }

    /// <summary>
    /// Carriage returns are dropped and the text is split on newlines. Each line, including an
    /// empty one, adds fontSize plus spacing to y.
    /// </summary>
    private static void DrawRightText(
        SKCanvas canvas,
        SKShaper shaper,
        SKTypeface typeface,
        SKPaint paint,
        string text,
        float right,
        ref float y,
        float fontSize,
        float spacing,
        DocumentRenderOptions options)
    {
        using var font = new SKFont(typeface, fontSize);
        foreach (var line in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
        {
            y += fontSize;
            var left = DrawDirectionalRunsRightAligned(canvas, shaper, font, paint, line, right, y);
            if (options.RequireCompleteContent && left < options.Margin)
            {
                throw new DocumentOverflowException();
            }
            if (options.RequireCompleteContent && y > options.PixelHeight - options.Margin)
            {
                throw new DocumentOverflowException();
            }
            y += spacing;
        }
    }

    /// <summary>
    /// The first run in the text ends at right, and each later run ends where the previous run
    /// began. Returns the x of the drawn text's left edge, which callers compare with their
    /// margins. Empty text returns right unchanged.
    /// </summary>
    internal static float DrawDirectionalRunsRightAligned(
        SKCanvas canvas,
        SKShaper shaper,
        SKFont font,
        SKPaint paint,
        string text,
        float right,
        float baseline)
    {
        var cursorRight = right;
        foreach (var segment in SplitDirectionalRuns(text ?? string.Empty))
        {
            if (segment.Text.Length == 0)
            {
                continue;
            }
            // The shaped width is measured separately so the cursor moves left by exactly the
            // space this run takes.
            var width = Math.Abs(shaper.Shape(segment.Text, font).Width);
            canvas.DrawShapedText(
                shaper,
                segment.Text,
                cursorRight,
                baseline,
                SKTextAlign.Right,
                font,
                paint);
            cursorRight -= width;
        }
        return cursorRight;
    }

    /// <summary>
    /// Splits text into runs of one direction, each as long as possible. Neutral characters before
    /// the first strong character join the first run, and later neutral characters join the run
    /// they follow. Text with no strong character becomes one Neutral run. For example, "(AB) 12"
    /// stays a single Ltr run, because digits also count as Ltr.
    /// </summary>
    internal static IReadOnlyList<DirectionalTextRun> SplitDirectionalRuns(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<DirectionalTextRun>();
        }

        var runs = new List<DirectionalTextRun>();
        var current = new StringBuilder();
        var pendingNeutral = new StringBuilder();
        TextRunDirection? currentDirection = null;

        foreach (var character in text)
        {
            var direction = Classify(character);
            if (direction == TextRunDirection.Neutral)
            {
                if (currentDirection is null)
                {
                    pendingNeutral.Append(character);
                }
                else
                {
                    current.Append(character);
                }
                continue;
            }

            if (currentDirection is null)
            {
                currentDirection = direction;
                if (pendingNeutral.Length > 0)
                {
                    current.Append(pendingNeutral);
                    pendingNeutral.Clear();
                }
                current.Append(character);
                continue;
            }

            if (currentDirection == direction)
            {
                current.Append(character);
                continue;
            }

            runs.Add(new DirectionalTextRun(current.ToString(), currentDirection.Value));
            current.Clear();
            currentDirection = direction;
            current.Append(character);
        }

        if (currentDirection is null)
        {
            if (pendingNeutral.Length > 0)
            {
                runs.Add(new DirectionalTextRun(pendingNeutral.ToString(), TextRunDirection.Neutral));
            }
            return runs;
        }

        if (current.Length > 0)
        {
            runs.Add(new DirectionalTextRun(current.ToString(), currentDirection.Value));
        }
        return runs;
    }

    /// <summary>
    /// char.IsDigit matches every Unicode decimal digit, so Arabic-Indic digits are also classed as
    /// Ltr, since that check comes before the Arabic range check. Letters from other scripts, such
    /// as Cyrillic or Greek, count as Ltr. Surrogate halves are neither digits nor letters, so they
    /// are Neutral.
    /// </summary>
    private static TextRunDirection Classify(char c)
    {
        if (char.IsDigit(c))
        {
            // European digits are directional in bidi text. Keeping them in a LTR
            // run prevents reversed time/date values inside Arabic sentences.
            return TextRunDirection.Ltr;
        }
        if (IsArabicOrHebrew(c))
        {
            return TextRunDirection.Rtl;
        }
        // Latin letters are directional (LTR). Everything else is neutral.
        return char.IsLetter(c) ? TextRunDirection.Ltr : TextRunDirection.Neutral;
    }

    /// <summary>
    /// The ranges cover the Hebrew and Arabic blocks, Arabic Supplement, Arabic Extended-A, and the
    /// Hebrew and Arabic presentation forms.
    /// </summary>
    private static bool IsArabicOrHebrew(char c)
    {
        return c is >= '\u0590' and <= '\u05FF'
            or >= '\u0600' and <= '\u06FF'
            or >= '\u0750' and <= '\u077F'
            or >= '\u08A0' and <= '\u08FF'
            or >= '\uFB1D' and <= '\uFDFF'
            or >= '\uFE70' and <= '\uFEFF';
    }

    /// <summary>
    /// Draws a light grey line across the content width, from margin to margin, at height y.
    /// </summary>
    private static void DrawHorizontalRule(SKCanvas canvas, DocumentRenderOptions options, float y)
    {
        using var paint = new SKPaint
        {
            Color = new SKColor(210, 210, 210),
            StrokeWidth = 1,
            IsAntialias = true
        };
        canvas.DrawLine(options.Margin, y, options.PixelWidth - options.Margin, y, paint);
    }

    /// <summary>
    /// Neutral marks runs made only of spaces, punctuation and other characters that are neither
    /// letters nor digits.
    /// </summary>
    internal enum TextRunDirection : byte
    {
        Neutral,
        Rtl,
        Ltr
    }

    /// <summary>
    /// Direction is recorded for each run, but drawing places runs by their order alone.
    /// </summary>
    internal sealed record DirectionalTextRun(string Text, TextRunDirection Direction);
}
