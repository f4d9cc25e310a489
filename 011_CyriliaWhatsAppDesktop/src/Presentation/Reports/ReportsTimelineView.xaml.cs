/*
 * Shows or hides the sixth and seventh timeline columns together, following the series toggle.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Reports;

/// <summary>Displays daily count series, with optional extra series columns.</summary>
public partial class ReportsTimelineView : UserControl
{
    /// <summary>Initializes <see cref="ReportsTimelineView"/>.</summary>
    public ReportsTimelineView()
    {
        InitializeComponent();
        // Run once after InitializeComponent so the columns match the toggle's starting state.
        OnSeriesChanged(this, new RoutedEventArgs());
    }

    private void OnSeriesChanged(object sender, RoutedEventArgs args)
    {
        // TimelineGrid is null if the toggle's event fires while InitializeComponent is still
        // connecting fields.
        if (TimelineGrid is null) return;
        // An unchecked or indeterminate (null) toggle collapses the columns.
        TimelineGrid.Columns[5].Visibility = SeriesToggle.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Column 6 copies column 5, so the two always share one visibility.
        TimelineGrid.Columns[6].Visibility = TimelineGrid.Columns[5].Visibility;
    }
}
