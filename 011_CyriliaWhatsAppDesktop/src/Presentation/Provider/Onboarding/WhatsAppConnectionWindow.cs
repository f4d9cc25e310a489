/*
 * Hosts the onboarding model's connection view in a fixed-size, right-to-left modal dialog centred
 * on its owner. On load it opens the model, then sizes and focuses the current step, and each
 * later Step change repeats that sizing and focusing. Closing unsubscribes from the model and
 * closes it. Escape and the view's close request both close the window.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider.Onboarding
{
    /// <summary>
    /// Focused modal connection experience.
    /// </summary>
    public sealed class WhatsAppConnectionWindow : HandyControl.Controls.Window
    {
        public WhatsAppConnectionWindow(WhatsAppOnboardingModel model)
        {
            Title = OnboardingText.Title;
            Width = Math.Min(620d, SystemParameters.WorkArea.Width);
            Height = Math.Min(470d, SystemParameters.WorkArea.Height);
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            SetResourceReference(FontFamilyProperty, "CyriliaFontFamily");
            SetResourceReference(BackgroundProperty, "ReplacementPanelBrush");

            var view = new WhatsAppConnectionView { DataContext = model };
            view.CloseRequested += delegate { Close(); };
            Content = view;
            void onChanged(object _, System.ComponentModel.PropertyChangedEventArgs args)
            {
                // The window listens only for the named Step event, and the resize and focus are
                // queued on the dispatcher rather than run inline.
                if (args.PropertyName == nameof(WhatsAppOnboardingModel.Step))
                    _ = Dispatcher.BeginInvoke((Action)(() => { SizeToStep(); view.FocusStep(); }));
            }
            model.PropertyChanged += onChanged;

            Loaded += async delegate { await model.OpenAsync(); SizeToStep(); view.FocusStep(); };
            Closed += delegate { model.PropertyChanged -= onChanged; model.Close(); };
            KeyDown += delegate(object _, KeyEventArgs args)
            {
                if (args.Key != Key.Escape) return;
                args.Handled = true;
                Close();
            };

            void SizeToStep()
            {
                var ownerHeight = Owner?.ActualHeight ?? SystemParameters.WorkArea.Height;
                var previousHeight = Height;
                // Example: the QR step asks for 760, done or choose for 600, and any other step
                // for 470, each capped by the owner's height, or by the work area when there is no
                // owner.
                Height = Math.Min(model.QrStep ? 760d : model.DoneStep || model.ChooseStep ? 600d : 470d, ownerHeight);
                // Moves Top by half the height change so the window keeps its vertical centre.
                // Before load this is skipped, because CenterOwner does the placing.
                if (IsLoaded) Top += (previousHeight - Height) / 2d;
            }
        }
    }
}
