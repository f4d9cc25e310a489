/*
 * Immutable records describe a document for rendering (sections of labelled fields, and tables),
 * the layout options a renderer reads, and the output bytes with format, content type, extension
 * and pixel size. The exception type signals content that does not fit the design.
 */
namespace Cyrilia.WhatsApp.Application.Rendering;

public sealed record DocumentSection(
    string Heading,
    IReadOnlyList<DocumentField> Fields);

public sealed record DocumentField(
    string Label,
    string Value,
    bool Emphasize = false);

public sealed record DocumentTable(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows);

public sealed record DocumentRenderOptions(
    RenderOutputFormat Format,
    int PixelWidth = 1080,
    int PixelHeight = 1527,
    string FontFamily = "Segoe UI",
    float TitleFontSize = 38,
    float HeadingFontSize = 28,
    float BodyFontSize = 24,
    float Margin = 54,
    float LineSpacing = 12,
    bool RequireCompleteContent = false);

/// <summary>
/// Takes no arguments and always carries the same fixed message. It derives from
/// InvalidOperationException, so handlers catching that base type also catch it.
/// </summary>
public sealed class DocumentOverflowException()
    : InvalidOperationException(
        "المستند يتجاوز مساحة التصميم؛ اختر تصميمًا أوسع أو استخدم قالب Belritra PDF. لم يُقص المحتوى.");
public sealed record RenderedDocument(
    RenderOutputFormat Format,
    string ContentType,
    string FileExtension,
    byte[] Bytes,
    int Width,
    int Height);
