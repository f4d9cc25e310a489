using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

/// <summary>Editor for the provider connection settings.</summary>
public partial class ProviderConnectionEditor : UserControl
{
    /// <summary>Initializes <see cref="ProviderConnectionEditor"/>.</summary>
    public ProviderConnectionEditor()
    {
        // This editor has no code-behind logic; it is defined entirely in XAML.
        InitializeComponent();
    }
}
