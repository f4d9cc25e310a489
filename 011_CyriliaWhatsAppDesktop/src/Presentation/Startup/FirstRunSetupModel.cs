/*
 * Drives a first-run setup screen: it scans a legacy source into a migration plan, then applies or
 * skips that plan, and exposes each step as bindable state. A generation counter tags each scan
 * and outcome read, and a result that arrives after a close is dropped. A write runs to its end
 * without cancellation. A failed write leaves the model Uncertain, and only an outcome read can
 * move it on from there. Every change is published as one PropertyChanged event with a null name,
 * so bindings re-read all the computed properties.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Migration;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Startup
{
    public sealed class FirstRunSetupModel : INotifyPropertyChanged, System.IDisposable
    {
        private readonly IFirstRunSetupOperations _operations;
        /// <summary>
        /// Bumped by SourceChanged, ScanAsync and TryClose. Each awaited call compares the value it
        /// captured with the current one and discards its result on a mismatch.
        /// </summary>
        private int _generation;
        private bool _closed;
        private bool _disposed;
        /// <summary>
        /// Cancels scans and outcome reads when the model closes; writes are passed
        /// CancellationToken.None instead.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();

        public FirstRunSetupModel(IFirstRunSetupOperations operations) =>
            _operations = operations;

        public FirstRunSetupState State { get; private set; }
        public LegacyMigrationSummary Plan { get; private set; }
        public LegacyMigrationExecutionSummary Result { get; private set; }
        public bool IsBusy { get; private set; }
        public bool IsWriting => State == FirstRunSetupState.Applying || State == FirstRunSetupState.Skipping;
        public bool CanEditSource => CanPlan;
        /// <summary>
        /// Shared gate for editing, scanning and skipping. Closed, busy, Completed and Uncertain
        /// each block it, so after a write only continuing or reading the outcome remain.
        /// </summary>
        public bool CanPlan => !_closed && !IsBusy && State != FirstRunSetupState.Completed && State != FirstRunSetupState.Uncertain;
        public bool CanSkip => CanPlan;
        /// <summary>
        /// With no plan the null-conditional gives null, and null == 0 is false. Apply therefore
        /// needs a plan in Review with zero blocking issues, while a Blocked plan can still be
        /// skipped.
        /// </summary>
        public bool CanApply => CanPlan && State == FirstRunSetupState.Review && Plan?.BlockingIssueCount == 0;
        public bool CanReadOutcome => !_closed && !IsBusy && State == FirstRunSetupState.Uncertain;
        public bool CanContinue => !_closed && !IsBusy && State == FirstRunSetupState.Completed;
        public string Error { get; private set; }
        public string Status { get; private set; }
        /// <summary>
        /// Priority is execution result, then plan, then completion status, then the ready text.
        /// Skip never sets Result, so a skip from Review still shows the plan summary.
        /// </summary>
        public string SummaryText => Result is not null
            ? string.Format(StartupText.ResultSummary, Result.MigrationRunId, Result.InsertedOrUpdated, Result.Unchanged, Result.WarningCount)
            : Plan is not null
                ? string.Format(StartupText.PlanSummary, Plan.EntityCount, Plan.WarningCount, Plan.BlockingIssueCount)
                : State == FirstRunSetupState.Completed ? Status ?? "" : StartupText.Ready;
        public string PlanDetails => Plan is null ? "" : string.Format(StartupText.PlanDetails, Plan.PlanSha256, Plan.ReportPath)
            + System.Environment.NewLine + string.Join(System.Environment.NewLine, Plan.DeferredRowCounts.Select(row => row.Key + ": " + row.Value));
        public bool HasPlan => Plan is not null;
        public bool HasDetailedResult => Result is not null;
        public bool HasDistinctStatus => !string.IsNullOrWhiteSpace(Status) && Status != SummaryText;
        public string ReviewHeading => State == FirstRunSetupState.Completed ? StartupText.CompletionTitle : StartupText.Review;
        public string ResultCounts => Result is null ? ""
            : string.Format(StartupText.ResultCounts, Result.InsertedOrUpdated, Result.Unchanged, Result.WarningCount);
        public bool HasUncertainOutcome => State == FirstRunSetupState.Uncertain;

        public void SourceChanged()
        {
            if (!CanEditSource) return;
            _generation++;
            ClearPlan();
            State = FirstRunSetupState.Ready;
            Status = StartupText.SourceChanged;
            Error = null;
            Notify();
        }

        public async Task ScanAsync(string connection)
        {
            if (!CanPlan) return;
            // Only TryClose can bump the generation while this scan is awaited, because the other
            // bumpers require IsBusy to be false.
            int generation = ++_generation;
            ClearPlan();
            Error = null;
            if (string.IsNullOrWhiteSpace(connection))
            {
                State = FirstRunSetupState.Ready;
                Error = StartupText.SourceRequired;
                Status = null;
                Notify();
                return;
            }

            IsBusy = true;
            State = FirstRunSetupState.Scanning;
            Status = StartupText.Scanning;
            Notify();
            try
            {
                var plan = await _operations.CreatePlanAsync(connection, _lifetime.Token);
                // The scan is closed or superseded, so its plan is dropped. The finally block
                // skips too, since TryClose has already reset IsBusy and notified.
                if (_closed || generation != _generation) return;
                Plan = plan;
                State = plan.BlockingIssueCount == 0 ? FirstRunSetupState.Review : FirstRunSetupState.Blocked;
                Status = plan.BlockingIssueCount == 0 ? StartupText.PlanReady : StartupText.Blocked;
            }
            catch
            {
                // Any failure, including cancellation from a close, resets to Ready with an error,
                // unless the scan is stale.
                if (!_closed && generation == _generation)
                {
                    ClearPlan();
                    State = FirstRunSetupState.Ready;
                    Error = StartupText.ScanFailed;
                    Status = null;
                }
            }
            finally
            {
                if (generation == _generation)
                {
                    IsBusy = false;
                    Notify();
                }
            }
        }

        public async Task ApplyAsync()
        {
            if (CanApply) await WriteAsync(true);
        }

        public async Task SkipAsync()
        {
            if (CanSkip) await WriteAsync(false);
        }

        private async Task WriteAsync(bool apply)
        {
            IsBusy = true;
            State = apply ? FirstRunSetupState.Applying : FirstRunSetupState.Skipping;
            Error = null;
            Status = apply ? StartupText.Applying : StartupText.Skipping;
            Notify();
            try
            {
                // Closing cannot interrupt a write; TryClose refuses instead while State is
                // Applying or Skipping.
                if (apply) Result = await _operations.ApplyAsync(CancellationToken.None);
                else await _operations.SkipAsync(CancellationToken.None);
                State = FirstRunSetupState.Completed;
                Status = apply ? StartupText.Applied : StartupText.Skipped;
                _operations.InvalidatePlan();
            }
            catch
            {
                // After any failure the effect of the write is unknown. Uncertain blocks planning
                // and writing until ReadOutcomeAsync observes the result.
                State = FirstRunSetupState.Uncertain;
                Error = StartupText.Uncertain;
                Status = null;
            }
            finally
            {
                IsBusy = false;
                Notify();
            }
        }

        public async Task ReadOutcomeAsync()
        {
            if (!CanReadOutcome) return;
            // Captured without bumping; a close during the read bumps the counter, and the answer
            // is then dropped.
            int generation = _generation;
            IsBusy = true;
            Error = null;
            Notify();
            try
            {
                bool required = await _operations.RequiresWizardAsync(_lifetime.Token);
                if (_closed || generation != _generation) return;
                // A false answer is taken to mean the write took effect. A true answer keeps the
                // Uncertain state with a new status, so the read can be repeated.
                if (!required)
                {
                    ClearPlan();
                    State = FirstRunSetupState.Completed;
                    Status = StartupText.ObservedComplete;
                }
                else
                {
                    Status = StartupText.StillUncertain;
                }
            }
            catch
            {
                if (!_closed && generation == _generation) Error = StartupText.ReadFailed;
            }
            finally
            {
                if (generation == _generation)
                {
                    IsBusy = false;
                    Notify();
                }
            }
        }

        public bool TryClose()
        {
            // Returns false only while a write runs; after the first successful call, further
            // calls return true and do nothing.
            if (IsWriting) return false;
            if (!_closed)
            {
                _closed = true;
                _generation++;
                _lifetime.Cancel();
                // Reset here because the finally block of the pending scan or read sees a changed
                // generation and leaves IsBusy alone.
                IsBusy = false;
                ClearPlan();
                Notify();
            }
            return true;
        }

        private void ClearPlan()
        {
            Plan = null;
            Result = null;
            _operations.InvalidatePlan();
        }

        private void Notify() =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        public void Dispose()
        {
            // While a write runs nothing is disposed and _disposed stays false, so a later call
            // can try again; the operations passed to the constructor are disposed with the model.
            if (_disposed || !TryClose()) return;
            _disposed = true;
            _operations.Dispose();
            _lifetime.Dispose();
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
