using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;

/// <summary>The published-templates page: a list of provider templates, where selecting one
/// reads its publication.</summary>
public partial class PublishedTemplatesView : UserControl
{
    /// <summary>Creates the view.</summary>
    public PublishedTemplatesView() => InitializeComponent();

    /// <summary>Reads the publication of the selected template.</summary>
    private async void OnSelected(object sender, SelectionChangedEventArgs args)
    {
        // Selection also changes when the list is cleared or rebound, so a missing template item
        // or model means there is nothing to read.
        if (DataContext is not TemplatesPresentationModel presentation
            || PublishedList.SelectedItem is not ProviderTemplateItem template) return;
        await presentation.ReadPublicationAsync(template);
    }
}
