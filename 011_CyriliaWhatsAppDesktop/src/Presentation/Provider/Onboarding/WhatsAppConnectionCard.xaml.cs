/*
 * Code-behind for the card that starts linking a WhatsApp session from its bound onboarding model.
 * A click first asks the model to prepare. Depending on UseInlineJourney, it then either continues
 * the journey inline through the model or opens a modal connection window owned by the hosting
 * window. Afterwards focus returns to whichever primary button is showing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider.Onboarding
{
    public partial class WhatsAppConnectionCard : UserControl
    {
        public static readonly DependencyProperty NavigationCommandProperty =
            DependencyProperty.Register(nameof(NavigationCommand), typeof(ICommand),
                typeof(WhatsAppConnectionCard));
        /// <summary>
        /// Defaults to false, so a card with no explicit setting opens the separate modal window.
        /// </summary>
        public static readonly DependencyProperty UseInlineJourneyProperty =
            DependencyProperty.Register(nameof(UseInlineJourney), typeof(bool),
                typeof(WhatsAppConnectionCard), new PropertyMetadata(false));

        public ICommand NavigationCommand
        {
            get => (ICommand)GetValue(NavigationCommandProperty);
            set => SetValue(NavigationCommandProperty, value);
        }

        public bool UseInlineJourney
        {
            get => (bool)GetValue(UseInlineJourneyProperty);
            set => SetValue(UseInlineJourneyProperty, value);
        }
        /// <summary>
        /// Re-entry guard that stays set across the whole await sequence in OnLink, so a second
        /// click while preparing or while the dialog is open is ignored.
        /// </summary>
        private bool _opening;

        public WhatsAppConnectionCard()
        {
            InitializeComponent();
        }

        public void FocusPrimaryAction()
        {
            if (!IsLoaded || !IsVisible) return;
            if (LinkButton.IsVisible) LinkButton.Focus();
            else if (ManageButton.IsVisible) ManageButton.Focus();
        }

        private async void OnLink(object sender, RoutedEventArgs args)
        {
            // Without a WhatsAppOnboardingModel as DataContext the click does nothing.
            if (_opening || DataContext is not WhatsAppOnboardingModel model) return;

            _opening = true;
            try
            {
                // IsLoaded is checked again after the await because the card may have been
                // unloaded meanwhile; in that case no journey is opened.
                if (await model.PrepareOpenAsync().ConfigureAwait(true) && IsLoaded)
                {
                    if (UseInlineJourney)
                    {
                        await model.OpenAsync(inline: true).ConfigureAwait(true);
                    }
                    else
                    {
                        var window = new WhatsAppConnectionWindow(model)
                        {
                            Owner = Window.GetWindow(this)
                        };
                        window.ShowDialog();
                    }
                }
            }
            finally
            {
                _opening = false;
                FocusPrimaryAction();
            }
        }
    }
}
