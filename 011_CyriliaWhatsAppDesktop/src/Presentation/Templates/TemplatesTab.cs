/*
 * Identifies which of the four templates page tabs is shown.
 */
namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;

public enum TemplatesTab
{
    Defaults,
    Published,
    Customizations,
    LocalTexts
}
