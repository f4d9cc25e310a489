/*
 * Shows the daily entry rules editor in a dialog owned by the given window, but only if the
 * accounts model allows managing rules and supplies a rules model; otherwise it returns silently.
 * While the dialog is open it watches both models. Once access is lost it hides the content and
 * closes the dialog, but never while a save is running.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.Presentation.DailyRules;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.ComponentModel;
using System.Windows;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public static class AccountRulesDialog
{
    public static void Show(AccountsViewModel accounts, DailyEntryRulesContext context, Window owner)
    {
        if (!accounts.CanManageDailyRules ||
            accounts.DailyEntryRules is not { } model) return;
        var content = new DailyRulesView { DataContext = model };
        var window = new HandyControl.Controls.Window
        {
            Title = ReplacementText.C2DailyRules,
            Owner = owner,
            Content = content,
            Width = Math.Min(1180, System.Windows.SystemParameters.WorkArea.Width),
            Height = Math.Min(820, System.Windows.SystemParameters.WorkArea.Height),
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = owner?.FontFamily ?? (System.Windows.Media.FontFamily)content.FindResource("CyriliaFontFamily"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        ReplacementWindowSizing.Configure(window, 960, 560);
        // Once set by a lost permission, this stays true even if the permission comes back. A save
        // that finishes later then raises a model change, and that change closes the dialog.
        var revoked = false;
        void accountChanged(object? sender, PropertyChangedEventArgs args)
        {
            revoked |= !accounts.CanView || !accounts.CanManageDailyRules;
            content.IsEnabled = !revoked;
            content.Visibility = revoked ? Visibility.Collapsed : Visibility.Visible;
            if (revoked && !model.IsSaving) window.Close();
        }
        accounts.PropertyChanged += accountChanged;
        model.PropertyChanged += accountChanged;
        // Overwrites any cancel request, so neither the user nor code can close the dialog
        // mid-save.
        window.Closing += (_, args) => args.Cancel = model.IsSaving;
        window.Closed += (_, _) => { accounts.PropertyChanged -= accountChanged; model.PropertyChanged -= accountChanged; model.Close(); };
        window.Loaded += async (_, _) => await model.OpenAsync(context, default);
        // Blocks until the dialog closes. By then Closed has unsubscribed both handlers and closed
        // the model.
        window.ShowDialog();
    }
}
