using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;

/// <summary>The binding list's interaction: selecting a row opens it. The scope and document
/// columns follow one mode.</summary>
public partial class TemplateBindingListView : UserControl
{
    private TemplatesPresentationModel? _model;

    /// <summary>Creates the view, and releases the model on unload.</summary>
    public TemplateBindingListView()
    {
        InitializeComponent();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // Drop the old model's handler first so it stops driving the columns. Reattach only while
        // loaded, because Loaded attaches later otherwise.
        DataContextChanged += (_, _) =>
        {
            Detach();
            if (IsLoaded) Attach();
        };
    }

    /// <summary>Subscribes to the presentation model, once.</summary>
    private void Attach()
    {
        // Keeps a single subscription when Loaded fires again after the view is re-added.
        if (_model is not null || DataContext is not TemplatesPresentationModel model) return;
        _model = model;
        model.PropertyChanged += OnModelChanged;
        // A null property name stands for every property, so the columns match the model as soon
        // as it attaches.
        OnModelChanged(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>Releases the current model subscription.</summary>
    private void Detach()
    {
        if (_model is null) return;
        _model.PropertyChanged -= OnModelChanged;
        _model = null;
    }

    /// <summary>Shows scope/document columns only for customizations and names the first column.</summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        var customizations = _model?.IsCustomizations == true;
        ScopeColumn.Visibility = DocumentColumn.Visibility =
            customizations ? Visibility.Visible : Visibility.Collapsed;
        NameColumn.Header = customizations ? TemplatesText.Name : TemplatesText.DocumentType;
    }

    /// <summary>Opens the selected row in the presentation model.</summary>
    private async void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (DataContext is not TemplatesPresentationModel presentation) return;
        // Skipping the row already open stops the selection reset below from opening it a second
        // time.
        if (RowsGrid.SelectedItem is not TemplateCatalogRow row || ReferenceEquals(row, presentation.SelectedRow)) return;
        await presentation.OpenRowAsync(row);
        // The grid and the editor must agree about the row being worked on.
        RowsGrid.SelectedItem = presentation.SelectedRow;
    }
}
