/*
 * Keeps bad text in either date picker from throwing. Both pickers share one handler, which clears
 * the matching date in the view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Reports;

/// <summary>Date, state, search and limit controls for the report filters.</summary>
public partial class ReportsFiltersView : UserControl
{
    /// <summary>Initializes <see cref="ReportsFiltersView"/>.</summary>
    public ReportsFiltersView()
    {
        InitializeComponent();
        FromDateInput.DateValidationError += OnInvalidDate;
        ToDateInput.DateValidationError += OnInvalidDate;
    }

    private void OnInvalidDate(object? sender, DatePickerDateValidationErrorEventArgs args)
    {
        // With ThrowException left false the picker does not throw the parse error, and the bad
        // date is dropped from the view model instead.
        args.ThrowException = false;
        if (DataContext is not ViewModels.ReportsViewModel viewModel) return;
        // Any sender other than FromDateInput is treated as ToDateInput.
        if (ReferenceEquals(sender, FromDateInput)) viewModel.FromDate = null;
        else viewModel.ToDate = null;
    }

}
