/*
 * Keeps keyboard focus on the right wizard control as the presentation model's state changes, and
 * turns Escape into a keep or close action. OnLoaded attaches to the model found in DataContext
 * and wires the profile section's back button to the model's close command. OnModelChanged
 * compares four snapshot fields with the model and acts only when one of them flips. When that
 * happens, it defers a focus move until the dispatcher is idle. Unloaded detaches the handler,
 * after which notifications no longer reach this view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

/// <summary>Account creation wizard.</summary>
public partial class AccountSetupView : UserControl
{
    private AccountSetupPresentationModel? _model;
    /// <summary>
    /// Starts at -1 so the first notification counts as a step change, unless the model's Step is
    /// also -1.
    /// </summary>
    private int _step = -1;
    /// <summary>
    /// These three flags, with _step, are snapshots of the last model state seen. OnModelChanged
    /// reacts to transitions of these values, not to every property notification.
    /// </summary>
    private bool _bindingOpen;
    private bool _pendingClose;
    private bool _pendingProfile;

    public AccountSetupView()
    {
        InitializeComponent();
        // After unloading, _model is null, so any late notification returns early in
        // OnModelChanged.
        Unloaded += (_, _) =>
        {
            if (_model is not null)
            {
                _model.PropertyChanged -= OnModelChanged;
                _model = null;
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (DataContext is AccountSetupPresentationModel model)
        {
            // Detach first so that loading again, even with the same model, leaves exactly one
            // subscription.
            if (_model is not null)
            {
                _model.PropertyChanged -= OnModelChanged;
            }

            _model = model;
            model.PropertyChanged += OnModelChanged;
            // The back button sits inside SetupProfile and is found by name; an exception follows
            // if no element has that name or it is not a Button.
            var back = (Button)SetupProfile.FindName("BackToAccounts");
            back.Command = model.CloseCommand;
        }

        // Search gets focus even when DataContext is not the setup model.
        SetupSearch.Focus();
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        var model = _model;
        if (model is null)
        {
            return;
        }

        // Only some transitions count. For example, binding going from open to closed counts, and
        // PendingClose turning true counts, but PendingClose turning false on its own does not.
        var stepChanged = _step != model.Step;
        var bindingClosed = _bindingOpen && !model.Profile.Settings.Binding.IsOpen;
        var pendingClosed = !_pendingClose && model.PendingClose;
        var pendingDiscard = !_pendingProfile && model.Profile.PendingDiscard;
        // Snapshots are updated before the early return, so the next notification compares against
        // the current state.
        _step = model.Step;
        _bindingOpen = model.Profile.Settings.Binding.IsOpen;
        _pendingClose = model.PendingClose;
        _pendingProfile = model.Profile.PendingDiscard;
        if (!stepChanged && !bindingClosed && !pendingClosed && !pendingDiscard)
        {
            return;
        }

        // ContextIdle waits until layout and bindings settle, so controls just made visible (such
        // as the keep buttons) can take focus. The checks read the model as it is when the action
        // runs.
        _ = Dispatcher.BeginInvoke(
            DispatcherPriority.ContextIdle,
            new Action(() =>
                {
                    if (model.PendingClose)
                    {
                        KeepSetupDraft.Focus();
                        return;
                    }

                    if (model.Profile.PendingDiscard)
                    {
                        KeepProfileDraft.Focus();
                        return;
                    }

                    // While the binding surface is open, focus is left to it.
                    if (model.Profile.Settings.Binding.IsOpen)
                    {
                        return;
                    }

                    if (model.IsProfile)
                    {
                        ((Button)SetupProfile.FindName("BackToAccounts")).Focus();
                        return;
                    }

                    if (model.IsSource)
                    {
                        SetupSearch.Focus();
                        return;
                    }

                    // Save takes focus only when it is enabled; otherwise focus falls through to
                    // the close button.
                    if (model.IsReview && SaveSetupAccount.IsEnabled)
                    {
                        SaveSetupAccount.Focus();
                        return;
                    }

                    CloseSetup.Focus();
                }));
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        // Escape is ignored while binding is open, leaving that surface to handle it; other keys
        // pass through unhandled.
        if (args.Key != Key.Escape || DataContext is not AccountSetupPresentationModel model ||
            model.Profile.Settings.Binding.IsOpen)
        {
            return;
        }

        // Wizard is a focused dialog: either an unsaved surface gets explicit keep/discard
        // first, or pressing Escape closes it.
        args.Handled = true;
        // On an open confirmation, Escape chooses keep and never discard, checking the close
        // prompt before the profile prompt.
        if (model.PendingClose)
        {
            model.KeepCommand.Execute(null);
        }
        else if (model.Profile.PendingDiscard)
        {
            model.Profile.KeepCommand.Execute(null);
        }
        else
        {
            model.RequestClose();
        }
    }
}
