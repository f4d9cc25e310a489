/*
 * Code-behind for the connection journey view. It keeps keyboard focus on the heading or control
 * of the current step and lets Escape close the journey when it is shown inline. It also moves the
 * QR instructions beside or below the QR code as the width changes. Closing is only reported
 * through CloseRequested, for the host to act on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider.Onboarding
{
    public partial class WhatsAppConnectionView : UserControl
    {
        public WhatsAppConnectionView()
        {
            InitializeComponent();
            SizeChanged += (_, _) => ConfigureQrLayout();
            IsVisibleChanged += (_, _) =>
            {
                // Deferred through the dispatcher so focus is set after the visibility change has
                // been processed, not inside the change notification.
                if (IsVisible) Dispatcher.BeginInvoke(new Action(FocusStep));
            };
            PreviewKeyDown += (_, args) =>
            {
                if (args.Key == Key.Escape &&
                    DataContext is WhatsAppOnboardingModel { IsInlineOpen: true })
                {
                    args.Handled = true;
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
            };
        }

        public event EventHandler CloseRequested;

        private void OnClose(object sender, RoutedEventArgs args) =>
            CloseRequested?.Invoke(this, EventArgs.Empty);

        public void FocusStep()
        {
            if (!IsVisible || DataContext is not WhatsAppOnboardingModel model) return;
            ConfigureQrLayout();
            if (model.ChooseStep) SessionChoices.Focus();
            else if (model.QrStep) QrHeading.Focus();
            else if (model.DoneStep) DoneHeading.Focus();
            else CloseJourney.Focus();
        }

        private void ConfigureQrLayout()
        {
            // Instructions sit side by side with the QR code only when the journey is inline and
            // at least 620 px wide. At 700 they take the star-sized column 1 in row 0 with a 16 px
            // gap; at 500 that column collapses to zero and they drop to row 1.
            bool wide = ActualWidth >= 620 &&
                DataContext is WhatsAppOnboardingModel { IsInlineOpen: true };
            QrInstructionsColumn.Width = wide
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(0);
            Grid.SetColumn(QrInstructions, wide ? 1 : 0);
            Grid.SetRow(QrInstructions, wide ? 0 : 1);
            QrInstructions.Margin = new Thickness(wide ? 16 : 0, 0, 0, 0);
        }
    }
}
