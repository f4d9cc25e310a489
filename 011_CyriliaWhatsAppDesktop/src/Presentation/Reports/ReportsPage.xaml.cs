/*
 * Ties the reports page's lifetime and keys to its ReportsViewModel. Loading resumes presentation
 * and then awaits the first data load, and unloading suspends presentation. Enter pressed in a
 * filter text box runs the apply command. Escape closes an open details panel and hands keyboard
 * focus back to the results grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Reports;

/// <summary>Reports page hosting the filters, report tabs and results.</summary>
public partial class ReportsPage : UserControl
{
    /// <summary>Initializes <see cref="ReportsPage"/>.</summary>
    public ReportsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += (_, _) => (DataContext as ViewModels.ReportsViewModel)?.SuspendPresentation();
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (DataContext is ReportsViewModel viewModel)
        {
            viewModel.ResumePresentation();
            // CancellationToken.None means this load is not cancelled through its token if the
            // page unloads while it is still running.
            await viewModel.EnsureLoadedAsync(System.Threading.CancellationToken.None);
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        if (DataContext is not ReportsViewModel model) return;
        if (args.Key == Key.Return &&
            ReportFilters.IsKeyboardFocusWithin &&
            args.OriginalSource is TextBox)
        {
            // Let the date picker process the entered text first, then submit from the
            // next dispatcher turn.
            if (args.OriginalSource is DatePickerTextBox)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Checked again because by this later dispatcher turn the page may be
                    // unloaded, or its DataContext may hold another view model.
                    if (IsLoaded && ReferenceEquals(DataContext, model) && model.ApplyCommand.CanExecute(null))
                        model.ApplyCommand.Execute(null);
                }));
            }
            else
            {
                if (model.ApplyCommand.CanExecute(null))
                    model.ApplyCommand.Execute(null);
                // Only this branch marks Enter handled. The date-picker branch leaves the key
                // unhandled.
                args.Handled = true;
            }
        }
        // Escape is checked on its own, whatever has focus. It acts only while a details context
        // is open.
        if (args.Key == Key.Escape && model.HasDetailsContext)
        {
            model.CloseDetailsCommand.Execute(null);
            ResultsView.FocusResults();
            args.Handled = true;
        }
    }
}
