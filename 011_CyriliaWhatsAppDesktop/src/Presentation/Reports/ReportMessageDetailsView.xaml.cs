using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Reports;

/// <summary>Message-delivery detail panel.</summary>
public partial class ReportMessageDetailsView : UserControl
{
    /// <summary>Initializes <see cref="ReportMessageDetailsView"/>.</summary>
    public ReportMessageDetailsView()
    {
        InitializeComponent();
    }

    /// <summary>Occurs when the user closes the details panel.</summary>
    public event EventHandler? DetailsClosed;

    /// <summary>
    /// The view model closes the details first, so DetailsClosed handlers, such as the results view
    /// refocusing, see the closed state.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs args)
    {
        (DataContext as ViewModels.ReportsViewModel)?.CloseDetailsCommand.Execute(null);
        DetailsClosed?.Invoke(this, EventArgs.Empty);
    }

}
