/*
 * Shows the account lifecycle view model in a window that refuses to close while the model is
 * applying. It scrolls the review summary into view whenever a preview becomes ready, and on close
 * it unsubscribes from the model and disposes it.
 */
using System;
using System.Windows;
using HandyControl.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AccountLifecycleWindow : HandyControl.Controls.Window
{
    public AccountLifecycleWindow(AccountLifecycleViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Closing += (_, arguments) => arguments.Cancel = viewModel.IsApplying;
        viewModel.PreviewReady += ShowReview;
        Closed += (_, _) =>
        {
            viewModel.PreviewReady -= ShowReview;
            viewModel.Dispose();
        };
    }

    private void ShowReview()
    {
        // The scroll is queued on the dispatcher, not run inline, so it runs after the code that
        // raised PreviewReady has returned.
        Dispatcher.BeginInvoke(new Action(() => ReviewSummary.BringIntoView()));
    }
}
