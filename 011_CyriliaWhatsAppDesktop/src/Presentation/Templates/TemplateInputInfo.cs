namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;

/// <summary>The publication-safe contract of one template input: its name, type, and whether it
/// is required.</summary>
public sealed record TemplateInputInfo(string Name, string Type, bool IsRequired);
