namespace Cyrilia.WhatsApp.Application.Rendering;

/// <summary>
/// Layout settings for a designed document: texts, output format, font, pixel page size and three
/// font sizes, defaulting to a 1080×1527 PDF.
/// </summary>
public sealed record DocumentDesignerDefinition(
    string Title,
    string? Subtitle,
    string Footer,
    RenderOutputFormat Format = RenderOutputFormat.Pdf,
    string FontFamily = "Thmanyah",
    int PixelWidth = 1080,
    int PixelHeight = 1527,
    float TitleFontSize = 38,
    float HeadingFontSize = 28,
    float BodyFontSize = 24);
