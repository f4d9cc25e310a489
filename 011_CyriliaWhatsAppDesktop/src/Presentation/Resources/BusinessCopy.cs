namespace Cyrilia.WhatsApp.Desktop.Presentation.Resources;

/// <summary>
/// Fixed business placeholders shown where a figure is not yet known.
/// </summary>
public static class BusinessCopy
{
    public const string Missing = "—";
}
