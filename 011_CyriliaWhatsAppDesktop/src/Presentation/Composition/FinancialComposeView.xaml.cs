/*
 * Code-behind for the financial compose form. Its two buttons set the account data's period either
 * to the current month up to today or to the whole previous month. A value is written only when
 * the data context is a TemplateSendViewModel whose AccountData is editable.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Composition;
public partial class FinancialComposeView
{
    public FinancialComposeView()
    {
        InitializeComponent();
    }
    private void CurrentMonthClicked(object sender, RoutedEventArgs args)
    {
        var today = DateTime.Today;
        SetPeriod(new DateTime(today.Year, today.Month, 1), today);
    }
    private void PreviousMonthClicked(object sender, RoutedEventArgs args)
    {
        var today = DateTime.Today;
        var current = new DateTime(today.Year, today.Month, 1);
        // On any day of March, current is the first of March. The start becomes the first of
        // February and the end the day before the first of March, so month lengths and leap years
        // need no special handling.
        SetPeriod(current.AddMonths(-1), current.AddDays(-1));
    }
    private void SetPeriod(DateTime start, DateTime end)
    {
        if (DataContext is TemplateSendViewModel template
            && template.AccountData is AccountTemplateDataViewModel data
            && data.CanEdit)
        {
            data.PeriodStart = start;
            data.PeriodEnd = end;
        }
    }
}
