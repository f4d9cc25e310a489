/*
 * Runs the designer codec end to end: a definition is serialized, parsed and validated, applied to
 * a base StructuredDocument with placeholder values, and its derived render options drive the Skia
 * renderer. The binding test covers the difference between a draft save and a full save.
 */
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Rendering;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.DesktopDocuments;

/// <summary>The rules behind the Documents designer (validate, preview) and the binding editor's save.</summary>
public class DocumentDefinitionTests
{
    [Fact]
    public async Task PreviewRendersTheDraftDefinitionAsPng()
    {
        // Apply fills each braced placeholder from the dictionary, so the title becomes the
        // company name value.
        var text = DocumentDesignerDefinitionCodec.Serialize(new DocumentDesignerDefinition("{CompanyName}", "{BusinessDate}", "{Caption}"));
        var design = DocumentDesignerDefinitionCodec.ParseAndValidate(text);
        var document = DocumentDesignerDefinitionCodec.Apply(design, new StructuredDocument("T", null, [], [], null),
            new Dictionary<string, string> { ["CompanyName"] = "Cyrilia", ["BusinessDate"] = "2025-01-31", ["Caption"] = "C" });

        var rendered = await new SkiaStructuredDocumentRenderer().RenderAsync(document,
            DocumentDesignerDefinitionCodec.Options(design) with { Format = RenderOutputFormat.Png }, CancellationToken.None);

        Assert.Equal("Cyrilia", document.Title);
        Assert.Equal("image/png", rendered.ContentType);
        Assert.NotEmpty(rendered.Bytes);
    }

    /// <summary>
    /// Malformed JSON surfaces as JsonException, while an unknown placeholder or an out-of-range
    /// pixel width is an ArgumentException; exactMatch false also accepts subclasses of the
    /// expected type.
    /// </summary>
    [Theory]
    [InlineData("{", typeof(JsonException))]
    [InlineData("{\"Title\":\"{Unknown}\",\"Footer\":\"f\"}", typeof(ArgumentException))]
    [InlineData("{\"Title\":\"t\",\"Footer\":\"f\",\"PixelWidth\":100}", typeof(ArgumentException))]
    public void ValidateRejectsBadDefinitions(string text, Type error)
        => Assert.IsType(error, Record.Exception(() => DocumentDesignerDefinitionCodec.ParseAndValidate(text)), exactMatch: false);

    [Fact]
    public void UnconfiguredBindingIsSavableOnlyAsDraft()
    {
        // A freshly created binding passes only with allowUnconfigured set, so it can be kept as a
        // draft but fails the full validation.
        var binding = TemplateDeliveryBinding.New(ManualTemplateDocumentKind.DetailedStatement);
        binding.Validate(allowUnconfigured: true);
        Assert.Throws<ArgumentException>(() => binding.Validate());
    }
}
