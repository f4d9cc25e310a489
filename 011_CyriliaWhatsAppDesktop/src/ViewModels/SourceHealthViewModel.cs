using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;

namespace Cyrilia.WhatsApp.Desktop.ViewModels
{
    /// <summary>
    /// View model for the reply source health section.
    /// </summary>
    public sealed class SourceHealthViewModel : INotifyPropertyChanged
    {
        private readonly IExchangeSchemaProbe probe;
        private readonly IOperationalAuthorizationPolicy authorization;
        private long generation;

        /// <summary>
        /// Initializes a new instance of the <see cref="SourceHealthViewModel"/> class.
        /// </summary>
        /// <param name="probe">Schema and minimal-contract probe.</param>
        /// <param name="authorization">Operational authorization policy.</param>
        public SourceHealthViewModel(
            IExchangeSchemaProbe probe,
            IOperationalAuthorizationPolicy authorization)
        {
            this.probe = probe;
            this.authorization = authorization;
            this.Summary = probe is null
                ? ReplacementText.SourceNotConfigured
                : ReplacementText.SourceUnknown;
            // The null-forgiving probe use in CheckAsync relies on this predicate refusing
            // execution when no probe exists.
            this.CheckCommand = new AsyncRelayCommand(
                this.CheckAsync,
                () => probe is not null && !this.IsBusy,
                authorization,
                OperationalOperation.Diagnostics);
            // A permission change bumps the generation so an in-flight check cannot overwrite the
            // reset summary, and clears the last check time.
            authorization.Changed += (_, _) =>
            {
                this.generation++;
                this.CheckedLocal = null;
                this.Summary = !this.CanView
                    ? ReplacementText.AccessDenied
                    : probe is null
                    ? ReplacementText.SourceNotConfigured
                    : ReplacementText.SourceUnknown;
                this.Notify();
            };
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Gets the asynchronous probe command.
        /// </summary>
        public AsyncRelayCommand CheckCommand { get; }

        /// <summary>
        /// Gets a value indicating whether the current operator can see the section.
        /// </summary>
        public bool CanView =>
            this.authorization.Authorize(OperationalOperation.Diagnostics).Allowed;

        /// <summary>
        /// Gets a value indicating whether the probe is busy.
        /// </summary>
        public bool IsBusy
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the sanitized source summary.
        /// </summary>
        public string Summary
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the last check time in operator-local time.
        /// </summary>
        public DateTime? CheckedLocal
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the explicit check hint.
        /// </summary>
        public string CheckHint =>
            ReplacementText.SourceManualCheck
            + (this.CheckedLocal is { } value ? " — " + value.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty);

        private async Task CheckAsync()
        {
            // Capturing a fresh generation makes any later check or permission change outdate this
            // run; only the newest run may publish.
            var generation = ++this.generation;
            this.IsBusy = true;
            this.Summary = ReplacementText.SourceChecking;
            this.Notify();
            try
            {
                using var timeout = new System.Threading.CancellationTokenSource(
                    TimeSpan.FromSeconds(30));
                // Resuming on the captured context keeps property updates and notifications on the
                // thread that started the check.
                var result = await this.probe!.ProbeAsync(timeout.Token).ConfigureAwait(true);
                // Drop the result if a newer check started, permissions changed, or viewing is no
                // longer allowed. Busy is still cleared in finally.
                if (generation != this.generation || !this.CanView)
                {
                    return;
                }

                this.Summary = result.IsCompatible
                    ? ReplacementText.SourceCompatible
                    : ReplacementText.SourceIncompatible;
                this.CheckedLocal = DateTime.Now;
            }
            catch (Exception)
            {
                // The same staleness rule applies to failures, including cancellation when the
                // 30-second limit expires.
                if (generation != this.generation || !this.CanView)
                {
                    return;
                }

                this.Summary = ReplacementText.SourceCheckFailed;
                this.CheckedLocal = DateTime.Now;
            }
            finally
            {
                // Always cleared, even for discarded results, so the command becomes available
                // again.
                this.IsBusy = false;
                this.Notify();
            }
        }

        /// <summary>
        /// Raises the invariant change and action availability notifications.
        /// </summary>
        private void Notify()
        {
            // A null property name signals that all properties changed, so computed ones like
            // CanView and CheckHint refresh too.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            this.CheckCommand.RaiseCanExecuteChanged();
        }
    }
}
