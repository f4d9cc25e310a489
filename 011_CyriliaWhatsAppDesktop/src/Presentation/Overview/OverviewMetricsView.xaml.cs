/*
 * Code-behind for the metrics panel; besides loading its markup, it exposes ColumnCount as a
 * bindable integer.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Overview;

public partial class OverviewMetricsView : UserControl
{
    /// <summary>
    /// As a dependency property it can be set by bindings and styles; when nothing sets it, it
    /// reads as 6.
    /// </summary>
    public static readonly DependencyProperty ColumnCountProperty =
        DependencyProperty.Register(
            nameof(ColumnCount),
            typeof(int),
            typeof(OverviewMetricsView),
            new PropertyMetadata(6));

    public int ColumnCount
    {
        get => (int)GetValue(ColumnCountProperty);
        set => SetValue(ColumnCountProperty, value);
    }

    public OverviewMetricsView() =>
        InitializeComponent();
}
