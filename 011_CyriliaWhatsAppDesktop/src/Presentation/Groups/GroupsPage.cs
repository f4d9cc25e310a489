/*
 * Hosts the Groups worklist and group profile. It wraps the GroupsViewModel found in DataContext
 * in a GroupsPresentationModel, which is rebuilt on each DataContext change and disposed on
 * unload. Keyboard handlers route Escape, Ctrl+S and Ctrl+N to the presentation's commands. Focus
 * is remembered when the discard prompt appears and is restored at idle priority once the prompt
 * clears or the page switches between list and profile. The daily rules dialog opens modally only
 * while the presentation owns the requested context, and it closes once that claim is lost.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Cyrilia.WhatsApp.Desktop.Presentation.DailyRules;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Window = HandyControl.Controls.Window;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Groups;

public partial class GroupsPage : UserControl
{
    /// <summary>
    /// Raised with the selected row's owned natural key; the parent route opens
    /// it only after the discard guard resolves away.
    /// </summary>
    public event Action<long>? AccountRequested;

    /// <summary>
    /// Forwards the presentation's AccountRequested with the same account id.
    /// </summary>
    private void OpenAccount(long accountId) => AccountRequested?.Invoke(accountId);

    /// <summary>
    /// Lets XAML bindings reach the presentation model; the private setter means only the
    /// DataContext handler replaces it.
    /// </summary>
    public static readonly DependencyProperty PresentationProperty =
        DependencyProperty.Register(nameof(Presentation), typeof(GroupsPresentationModel), typeof(GroupsPage));

    public GroupsPresentationModel? Presentation
    {
        get => (GroupsPresentationModel?)GetValue(PresentationProperty);
        private set => SetValue(PresentationProperty, value);
    }

    public GroupsPage()
    {
        InitializeComponent();
        // The old presentation is unhooked and disposed before a new one is built, so a replaced
        // model no longer raises events into the page.
        DataContextChanged += (_, _) =>
        {
            if (Presentation is { } old)
            {
                old.PropertyChanged -= OnChanged;
                old.RulesRequested -= OnRules;
                old.AccountRequested -= OpenAccount;
                old.Dispose();
            }

            // Any DataContext other than a GroupsViewModel leaves Presentation null, and every
            // handler below checks for that.
            Presentation = DataContext is GroupsViewModel model
                ? new GroupsPresentationModel(model)
                : null;
            if (Presentation is { } current)
            {
                current.PropertyChanged += OnChanged;
                current.RulesRequested += OnRules;
                current.AccountRequested += OpenAccount;
                // Attach runs here only if the page is already loaded; otherwise OnLoaded attaches
                // it.
                if (IsLoaded) current.Attach();
            }
        };
        Loaded += OnLoaded;
        // Disposes without clearing Presentation or its handlers, so a later Loaded calls Attach
        // on the same instance.
        Unloaded += (_, _) => Presentation?.Dispose();
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        Presentation?.Attach();
        if (DataContext is GroupsViewModel model)
        {
            // EnsureLoadedAsync is awaited only after Attach has run.
            await model.EnsureLoadedAsync();
        }
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        var model = Presentation;
        if (model is null)
        {
            return;
        }

        // Focus is restored on two transitions: the discard prompt clearing (wasPending true,
        // PendingDiscard now false) or a switch between list and profile.
        if ((wasPending && !model.PendingDiscard) || wasProfile != model.IsProfile)
        {
            // ContextIdle defers the focus move until the new state has been laid out, so the
            // target can be visible.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                if (!IsLoaded || !model.CanUsePage)
                {
                    return;
                }

                // Focus captured when the discard prompt appeared is used first if it is still
                // visible and enabled; otherwise the profile focuses GroupPolicy and the list
                // focuses the grid.
                if (priorFocus is UIElement prior
                    && prior.IsVisible
                    && prior.IsEnabled)
                {
                    _ = prior.Focus();
                }
                else if (model.IsProfile)
                {
                    _ = ((ListBox)GroupProfile.FindName("GroupPolicy")!).Focus();
                }
                else
                {
                    _ = GroupsGrid.Focus();
                }

                // Cleared so that a later transition does not return to a stale element.
                priorFocus = null;
            });
        }

        // Recorded after the check so that the next notification compares against this state.
        wasPending = model.PendingDiscard;
        wasProfile = model.IsProfile;
    }

    private IInputElement? priorFocus;
    private bool wasPending;
    private bool wasProfile;

    /// <summary>
    /// Acts only when the new value is true.
    /// </summary>
    private void OnDiscardVisible(object sender, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is true)
        {
            // Captured before focus moves to KeepGroupDraft, so OnChanged can return here once the
            // prompt clears.
            priorFocus = Keyboard.FocusedElement;
            Dispatcher.BeginInvoke(
                DispatcherPriority.ContextIdle,
                () =>
                {
                    // Checked again at idle time because the prompt may have been resolved, or the
                    // page unloaded, in between.
                    if (IsLoaded && Presentation?.PendingDiscard == true)
                    {
                        _ = KeepGroupDraft.Focus();
                    }
                });
        }
    }

    /// <summary>
    /// Double-click and Return both go through OpenSelected, so OpenCommand's CanExecute gates
    /// both.
    /// </summary>
    private void OnOpen(object sender, MouseButtonEventArgs args) =>
        OpenSelected(sender);

    private void OnGridKey(object sender, KeyEventArgs args)
    {
        if (args.Key == Key.Return)
        {
            OpenSelected(sender);
            // Marked handled so the grid does not also process Return.
            args.Handled = true;
        }
    }

    private void OpenSelected(object sender)
    {
        // Opens only a GroupListItem row, and only when OpenCommand allows it.
        if (sender is DataGrid grid
            && grid.SelectedItem is GroupListItem item
            && Presentation?.OpenCommand.CanExecute(item) == true)
        {
            Presentation.OpenCommand.Execute(item);
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        // Let a focused modal own Escape first; the guard below is for the page.
        if (args.Key == Key.Escape && args.RoutedEvent == Keyboard.PreviewKeyDownEvent)
        {
            return;
        }

        if (Presentation is not { } model)
        {
            return;
        }

        if (args.Key == Key.Escape)
        {
            // Escape is marked handled even when no branch runs, so it stops here whenever a
            // presentation exists.
            args.Handled = true;
            // Each press takes one step, in this order: close the binding modal, else keep the
            // pending draft, else go back from the profile.
            if (model.Binding.IsOpen && model.Binding.CloseCommand.CanExecute(null))
            {
                model.Binding.CloseCommand.Execute(null);
            }
            else if (model.PendingDiscard)
            {
                model.KeepCommand.Execute(null);
            }
            else if (model.IsProfile && model.BackCommand.CanExecute(null))
            {
                model.BackCommand.Execute(null);
            }
        }

        // Ctrl+S is consumed even when Save cannot run, but it is left alone while a modal is
        // open.
        if (args.Key == Key.S
            && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            && !model.IsModalOpen)
        {
            if (model.SaveCommand.CanExecute(null))
            {
                model.SaveCommand.Execute(null);
            }
            args.Handled = true;
        }

        if (args.Key == Key.N && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Ctrl+N is swallowed in the profile, during a discard prompt or with a modal open;
            // otherwise it passes on unhandled.
            if (model.IsProfile || model.PendingDiscard || model.IsModalOpen)
            {
                args.Handled = true;
            }
        }
    }

    // One shell authority at most: confirm the claim before opening, revoke the
    // modal if the claim is released while it is up.
    private void OnRules(DailyEntryRulesContext context)
    {
        // Nothing opens unless the presentation can edit, owns this context, daily rules are
        // usable and a rules model exists.
        if (Presentation is not { CanEdit: true } model
            || !model.OwnsContext(context)
            || Presentation.Model.CanUseDailyRules is false
            || Presentation.Model.DailyEntryRules is not { } rules)
        {
            return;
        }

        // RulesOpen stays true for the whole modal; the finally block resets it.
        model.RulesOpen = true;
        var content = new DailyRulesView { DataContext = rules };
        // The size is capped by the work area: on a work area 1024 wide, Math.Min(1180, 1024)
        // gives 1024.
        var window = new Window
        {
            Title = ReplacementText.G1Rules,
            Owner = Window.GetWindow(this),
            Content = content,
            Width = Math.Min(1180, SystemParameters.WorkArea.Width),
            Height = Math.Min(820, SystemParameters.WorkArea.Height),
            FontFamily = FontFamily,
            FlowDirection = FlowDirection.RightToLeft,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        ReplacementWindowSizing.Configure(window, 960, 560);
        // Because of the |= below, revoked only moves from false to true, so regaining the claim
        // does not bring the content back.
        bool revoked = false;

        void Responsibility(object? sender, PropertyChangedEventArgs args)
        {
            // Claim lost: revoke the modal. A save already in flight keeps the
            // modal up until that save resolves.
            revoked |= !model.Model.CanUseDailyRules || !model.OwnsContext(context);
            content.IsEnabled = !revoked;
            content.Visibility = revoked ? Visibility.Collapsed : Visibility.Visible;
            // While a save runs the close waits; rules.PropertyChanged fires this handler again
            // when the save ends, and the sticky revoked flag then closes the window.
            if (revoked && !rules.IsSaving)
            {
                window.Close();
            }
        }

        model.Model.PropertyChanged += Responsibility;
        rules.PropertyChanged += Responsibility;
        // Cancelling Closing during a save blocks every close path until it finishes.
        window.Closing += (_, args) => args.Cancel = rules.IsSaving;
        // Unhooks both handlers and closes the rules model, whatever closed the window.
        window.Closed += (_, _) =>
        {
            model.Model.PropertyChanged -= Responsibility;
            rules.PropertyChanged -= Responsibility;
            rules.Close();
        };
        // The rules load for this context only after the window is loaded, with no cancellation
        // token.
        window.Loaded += async (_, _) => await rules.OpenAsync(context, default);
        try
        {
            // Blocks until the window closes, so the finally block runs after the modal ends.
            window.ShowDialog();
        }
        finally
        {
            model.RulesOpen = false;
            GroupTemplatesFocus();
        }
    }

    // Return focus to the account links grid when account links are present,
    // otherwise to Templates.
    private void GroupTemplatesFocus()
    {
        // The FindName lookups and casts require these named elements to exist in the profile and
        // links views.
        if (Presentation?.HasAccountLinks == true)
        {
            var links = (GroupAccountLinksView)GroupProfile.FindName("AccountLinksView")!;
            _ = ((DataGrid)links.FindName("GroupAccountLinksGrid")!).Focus();
        }
        else
        {
            _ = ((Button)GroupProfile.FindName("GroupTemplates")!).Focus();
        }
    }
}
