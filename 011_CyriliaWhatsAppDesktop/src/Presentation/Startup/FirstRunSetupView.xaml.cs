/*
 * Code-behind for the first-run setup panel, which keeps no state of its own. After each change,
 * the owner passes a FirstRunSetupModel to Show. Show sets which buttons are enabled and fills the
 * summary, run identity and error texts. Button clicks come back to the owner through the six
 * Requested events, and the owner reads the source connection from the exposed PasswordBox.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Startup
{
    public partial class FirstRunSetupView : UserControl
    {
        public FirstRunSetupView()
        {
            InitializeComponent();
        }

        internal PasswordBox SourceInput => SourceConnectionInput;

        /// <summary>
        /// The owner calls this on every model change. Blank lines are dropped and a status that
        /// only repeats the summary is shown once.
        /// </summary>
        internal void Show(FirstRunSetupModel model)
        {
            SourceConnectionInput.IsEnabled = model.CanEditSource;
            ScanButton.IsEnabled = model.CanPlan;
            ApplySetupButton.IsEnabled = model.CanApply;
            SkipSetupButton.IsEnabled = model.CanSkip;
            RecheckSetupButton.IsEnabled = model.CanReadOutcome;
            // Recheck is collapsed unless the outcome is uncertain, so its enabled state only
            // matters while it is visible.
            RecheckSetupButton.Visibility = model.HasUncertainOutcome ? Visibility.Visible : Visibility.Collapsed;
            ContinueSetupButton.IsEnabled = model.CanContinue;
            // Builds up to three lines in this order: the status, then either the result counts
            // (when a detailed result exists) or the summary, then the plan details. For example,
            // a hidden status, counts "5 chats" and empty details give just "5 chats".
            SetupSummary.Text = string.Join(
                System.Environment.NewLine,
                new[]
                {
                    model.HasDistinctStatus ? model.Status : null,
                    model.HasDetailedResult ? model.ResultCounts : model.SummaryText,
                    model.PlanDetails
                }.Where(value => !string.IsNullOrWhiteSpace(value)));
            // Set to empty when there is no detailed result, so an earlier run id is cleared on
            // the next update.
            ResultIdentity.Text = model.HasDetailedResult
                ? StartupText.RunIdentity + ": " + model.Result.MigrationRunId
                : string.Empty;
            // A null error clears any message left from a previous model.
            SetupError.Text = model.Error ?? string.Empty;
        }

        public event RoutedEventHandler ScanRequested;
        public event RoutedEventHandler ApplyRequested;
        public event RoutedEventHandler SkipRequested;
        public event RoutedEventHandler RecheckRequested;
        public event RoutedEventHandler ContinueRequested;
        public event RoutedEventHandler CloseRequested;

        /// <summary>
        /// Each handler re-raises its event with the view, not the clicked button, as sender.
        /// </summary>
        private void OnScan(object sender, RoutedEventArgs args) => ScanRequested?.Invoke(this, args);
        private void OnApply(object sender, RoutedEventArgs args) => ApplyRequested?.Invoke(this, args);
        private void OnSkip(object sender, RoutedEventArgs args) => SkipRequested?.Invoke(this, args);
        private void OnRecheck(object sender, RoutedEventArgs args) => RecheckRequested?.Invoke(this, args);
        private void OnContinue(object sender, RoutedEventArgs args) => ContinueRequested?.Invoke(this, args);
        private void OnClose(object sender, RoutedEventArgs args) => CloseRequested?.Invoke(this, args);
    }
}
