/*
 * Wraps the AccountsViewModel from DataContext in an AccountsPresentationModel, unhooking and
 * disposing the old wrapper on each DataContext change and attaching the new one once the page is
 * loaded. Accounts open from row buttons, a grid row mouse handler, Enter in the grid, or an id
 * requested from outside; that request waits until the page is loaded and the presentation can
 * navigate and has loaded. Presentation property changes drive focus back to the search box or the
 * profile's back button. A modal legacy editor dialog follows view and manage permissions while
 * open.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using System.Windows.Input;
using System.Windows.Threading;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Desktop.Views;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public partial class AccountsPage : UserControl
{
    /// <summary>
    /// Blocks a second legacy dialog while ShowDialog is still running.
    /// </summary>
    private bool _legacyOpen;
    /// <summary>
    /// Snapshots from the previous property change, compared in OnPresentationChanged to spot
    /// transitions.
    /// </summary>
    private bool _wasPending;
    private bool _wasProfile;
    private bool _restoreFocus;
    private bool _wasBindingOpen;
    /// <summary>
    /// Held until it can be opened; cleared when consumed or when viewing permission is lost.
    /// </summary>
    private long? _requestedAccountId;
    /// <summary>
    /// Keeps at most one dispatcher callback queued at a time.
    /// </summary>
    private bool _directOpenQueued;
    public static readonly DependencyProperty PresentationProperty = DependencyProperty.Register(nameof(Presentation), typeof(AccountsPresentationModel), typeof(AccountsPage));
    /// <summary>
    /// Ids of zero or less are ignored; a later call overwrites a pending id, so only the latest is
    /// opened.
    /// </summary>
    public void RequestOpenAccount(long accountId) { if (accountId <= 0) return; _requestedAccountId = accountId; QueueRequestedOpen(); }
    private async Task OpenRequestedAsync()
    {
        // Conditions are checked again because they can change before the dispatcher runs; a kept
        // id is retried by the next QueueRequestedOpen.
        if (!IsLoaded || Presentation is not { CanNavigate: true, Model.HasLoaded: true } || !_requestedAccountId.HasValue) return;
        // Cleared before awaiting so property changes raised during the open do not open the same
        // id again.
        var accountId = _requestedAccountId.Value; _requestedAccountId = null;
        await Presentation.OpenByIdAsync(accountId);
    }
    private void QueueRequestedOpen()
    {
        if (_directOpenQueued || !IsLoaded || !_requestedAccountId.HasValue || Presentation is not { CanNavigate: true, Model.HasLoaded: true }) return;
        _directOpenQueued = true;
        // The flag is reset before opening so requests made during the await can queue a new
        // callback.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(async () => { _directOpenQueued = false; await OpenRequestedAsync(); }));
    }

    public AccountsPresentationModel? Presentation { get => (AccountsPresentationModel?)GetValue(PresentationProperty); private set => SetValue(PresentationProperty, value); }

    public AccountsPage()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing and disposing first stops the old wrapper's events from reaching this
            // page.
            if (Presentation is not null)
            {
                Presentation.LegacyRequested -= OnLegacyRequested;
                Presentation.PropertyChanged -= OnPresentationChanged;
                Presentation.Settings.RulesRequested -= OnRulesRequested;
                Presentation.Dispose();
            }

            Presentation = DataContext is AccountsViewModel model ? new AccountsPresentationModel(model) : null;
            // If not yet loaded, the Loaded handler does the Attach.
            if (Presentation is not null) { Presentation.LegacyRequested += OnLegacyRequested; Presentation.PropertyChanged += OnPresentationChanged; Presentation.Settings.RulesRequested += OnRulesRequested; if (IsLoaded) Presentation.Attach(); }
        };
        // Queueing after EnsureLoadedAsync lets a request made before load proceed once
        // Model.HasLoaded is true.
        Loaded += async (_, _) => { Presentation?.Attach(); if (DataContext is AccountsViewModel model) await model.EnsureLoadedAsync(); QueueRequestedOpen(); };
        Unloaded += (_, _) => Presentation?.Dispose();
        PreviewKeyDown += (_, args) =>
        {
            // While the discard prompt shows, Escape keeps the draft and Ctrl+N is swallowed.
            if (Presentation?.PendingDiscard != true) return;
            if (args.Key == Key.Escape) { Presentation.KeepCommand.Execute(null); args.Handled = true; }
            if (args.Key == Key.N && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) args.Handled = true;
        };
    }

    private void OnPresentationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (Presentation is not { } presentation) return;
        if (!presentation.Model.CanView) _requestedAccountId = null;
        QueueRequestedOpen();
        // Example: PendingDiscard going true to false sets the flag; if IsBusy is still true, the
        // flag waits for a later change.
        if ((_wasPending && !presentation.PendingDiscard) || _wasProfile != presentation.IsProfileOpen || (_wasBindingOpen && !presentation.Settings.Binding.IsOpen)) _restoreFocus = true;
        _wasPending = presentation.PendingDiscard; _wasProfile = presentation.IsProfileOpen; _wasBindingOpen = presentation.Settings.Binding.IsOpen;
        // Focus goes to the profile's back button when the profile is open, else to the search
        // box.
        if (_restoreFocus && !presentation.PendingDiscard && !presentation.IsBusy) { _restoreFocus = false; Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { if (Presentation?.IsProfileOpen == true) ((Button)Profile.FindName("BackToAccounts")).Focus(); else AccountsSearch.Focus(); })); }
    }
    private void OnRulesRequested(Cyrilia.WhatsApp.Application.Ports.DailyEntryRulesContext context) { if (Presentation is { } presentation) AccountRulesDialog.Show(presentation.Model, context, Window.GetWindow(this)); }

    private void OnDiscardVisible(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Focus moves to the keep button only when the element becomes visible, after pending
        // layout.
        if (sender is UIElement element && element.IsVisible)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
                new Action(() => KeepAccountDraft.Focus()));
        }
    }

    private async void OnOpenAccount(object sender, RoutedEventArgs args)
    {
        if (sender is Button { Tag: AccountRowViewModel row } && Presentation is { } presentation)
        {
            await presentation.OpenAsync(row);
            FocusProfile();
        }
    }

    private async void OnOpenRow(object sender, MouseButtonEventArgs args)
    {
        // Finds the row holding the clicked element; clicks outside any row give null and do
        // nothing.
        if (ItemsControl.ContainerFromElement(AccountsGrid, args.OriginalSource as DependencyObject) is DataGridRow { Item: AccountRowViewModel row }
            && Presentation is { } presentation)
        {
            await presentation.OpenAsync(row);
            FocusProfile();
        }
    }

    private async void OnGridKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key == Key.Enter && AccountsGrid.SelectedItem is AccountRowViewModel row
            && Presentation is { } presentation)
        {
            // Marked handled before the await so the grid does not also process Enter.
            args.Handled = true;
            await presentation.OpenAsync(row);
            FocusProfile();
        }
    }

    private void FocusProfile()
    {
        Dispatcher.BeginInvoke(
            DispatcherPriority.ContextIdle,
            new Action(() =>
            {
                // Focus moves only if opening reached the profile and no discard prompt is
                // showing.
                if (Presentation?.IsProfileOpen == true && Presentation.PendingDiscard is false)
                {
                    ((Button)Profile.FindName("BackToAccounts")).Focus();
                }
            }));
    }

    private void OnLegacyRequested(object? sender, EventArgs args)
    {
        // Opens only if no dialog is open, a draft exists and the loaded details belong to the
        // draft's NotificationAccountId.
        if (_legacyOpen || Presentation?.Draft is not { } draft || Presentation.Model.Details?.NotificationAccountId != draft.NotificationAccountId)
        {
            return;
        }

        _legacyOpen = true;
        var model = Presentation.Model;
        var editor = new AccountsEditorView { DataContext = model };
        // Walks the whole visual tree: text boxes become read-only, listed controls are disabled,
        // and recursion continues into every child.
        static void MakeReadOnly(DependencyObject root)
        {
            for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
                if (child is TextBox text)
                {
                    text.IsReadOnly = true;
                }
                else if (child is Button or CheckBox or RadioButton or ComboBox)
                {
                    ((Control)child).IsEnabled = false;
                }
                MakeReadOnly(child);
            }
        }
        var dialog = new HandyControl.Controls.Window
        {
            Title = ReplacementText.AccountLegacyTitle + " — " + draft.AccountName,
            Content = editor,
            Owner = Window.GetWindow(this),
            FontFamily = FontFamily,
            FlowDirection = FlowDirection.RightToLeft,
            Width = Math.Min(900, SystemParameters.WorkArea.Width),
            Height = Math.Min(680, SystemParameters.WorkArea.Height),
            MinWidth = 640,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Its signature lets it subscribe to PropertyChanged: losing view closes the dialog,
        // losing manage makes the editor read-only.
        void ApplyPermission(object? source = null, System.ComponentModel.PropertyChangedEventArgs? change = null)
        {
            if (!model.CanView)
            {
                dialog.Close();
            }
            else if (!model.CanManage)
            {
                MakeReadOnly(editor);
            }
        }
        dialog.Loaded += (_, _) => ApplyPermission();
        // Reapplied on layout because templated children can appear after the first pass.
        editor.LayoutUpdated += (_, _) => { if (!model.CanManage) MakeReadOnly(editor); };
        // Closing is refused while the editor is busy, unless viewing was revoked, so
        // ApplyPermission's Close still succeeds.
        dialog.Closing += (_, closing) => closing.Cancel = model.CanView && model.IsEditorBusy;
        model.PropertyChanged += ApplyPermission;
        // The finally unhooks the handler and resets the guard even if ShowDialog throws, then
        // returns focus to the legacy button.
        try { dialog.ShowDialog(); }
        finally { model.PropertyChanged -= ApplyPermission; _legacyOpen = false; Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => ((Button)Profile.FindName("OpenAccountLegacy")).Focus())); }
    }
}
