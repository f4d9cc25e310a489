/*
 * Code-behind for the worker diagnostics page. Like the license page, it owns a
 * SystemAdministrationModel built from the ShellViewModel context, here with true as the second
 * argument. It also manages keyboard input and focus while a confirmation is pending.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration
{
    public partial class WorkerDiagnosticsPage : UserControl
    {
        public SystemAdministrationModel? Presentation { get; private set; }

        public WorkerDiagnosticsPage()
        {
            InitializeComponent();
            DataContextChanged += OnContextChanged;
            Loaded += OnLoaded;
            Unloaded += delegate { Presentation?.Dispose(); };
        }

        private async void OnContextChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            Presentation?.Dispose();
            Presentation = args.NewValue is ShellViewModel shell ? new(shell, true) : null;
            PresentationRoot.DataContext = Presentation;
            if (IsLoaded && Presentation is { } model) await model.AttachAsync();
        }

        private async void OnLoaded(object sender, RoutedEventArgs args)
        { var model = Presentation; if (model is not null) await model.AttachAsync(); }

        /// <summary>
        /// While a confirmation is pending, Escape runs the cancel command and every Ctrl
        /// combination is marked handled, so those keys do not reach other handlers.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs args)
        {
            if (Presentation?.PendingConfirmation == true)
            {
                if (args.Key == Key.Escape) { Presentation.CancelConfirmationCommand.Execute(null); args.Handled = true; }
                else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) args.Handled = true;
            }
        }

        /// <summary>
        /// Deferred through the dispatcher, so focus moves after the visibility change has been
        /// processed. On hide, focus returns by name inside ServiceView to the restart or stop
        /// button that matches the last control.
        /// </summary>
        private void OnConfirmationVisible(object sender, DependencyPropertyChangedEventArgs args) =>
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (args.NewValue is true) CancelService.Focus(); else if (IsVisible) { string name = Presentation?.LastControlWasRestart == true ? nameof(WorkerServiceView.RestartService) : nameof(WorkerServiceView.StopService); ((Button)ServiceView.FindName(name)).Focus(); }
            }));
    }
}
