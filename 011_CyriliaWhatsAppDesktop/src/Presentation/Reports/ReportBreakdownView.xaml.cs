using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Reports;

/// <summary>Shows a report breakdown grid.</summary>
public partial class ReportBreakdownView : UserControl
{
    /// <summary>Identifies the localized first-column header dependency property.</summary>
    public static readonly DependencyProperty CategoryHeaderProperty =
        DependencyProperty.Register(nameof(CategoryHeader), typeof(string), typeof(ReportBreakdownView),
            new PropertyMetadata(string.Empty, OnCategoryChanged));

    /// <summary>Gets or sets the grid's localized first-column header.</summary>
    public string CategoryHeader
    {
        get => (string)GetValue(CategoryHeaderProperty);
        set => SetValue(CategoryHeaderProperty, value);
    }

    /// <summary>
    /// DataGridColumn is not in the visual tree, so the header is copied into column 0 here.
    /// Because the default is empty, the XAML header stays until a different value is assigned.
    /// </summary>
    private static void OnCategoryChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        => ((ReportBreakdownView)sender).BreakdownGrid.Columns[0].Header = args.NewValue;

    /// <summary>Initializes <see cref="ReportBreakdownView"/>.</summary>
    public ReportBreakdownView()
    {
        // BreakdownGrid exists only after this call. A CategoryHeader change before then would
        // fail in the callback.
        InitializeComponent();
    }
}
