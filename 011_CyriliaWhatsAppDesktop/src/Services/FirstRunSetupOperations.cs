/*
 * Builds a legacy-data migration plan, keeps it for applying only if it is still current and has
 * no blocking issues, and can record that the import was skipped. Every new plan request,
 * InvalidatePlan call or Dispose bumps a generation counter and drops the kept plan. This way a
 * plan whose creation was overtaken is never applied. Apply must follow a successful plan
 * creation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Desktop.Presentation.Startup;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Migration;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

namespace Cyrilia.WhatsApp.Desktop.Services;

public sealed class FirstRunSetupOperations(
    string productConnection,
    string reportPath,
    FirstRunStateStore stateStore,
    ILogger logger)
    : IFirstRunSetupOperations, IDisposable
{
    private readonly string _productConnection = productConnection;
    private readonly string _reportPath = reportPath;
    private readonly FirstRunStateStore _stateStore = stateStore;
    private readonly ILogger _logger = logger;
    private LegacyMigrationFacade? _reviewed;
    /// <summary>
    /// Incremented on each invalidation. A plan is kept only if the counter is unchanged since that
    /// plan began.
    /// </summary>
    private int _generation;

    public async Task<LegacyMigrationSummary> CreatePlanAsync(
        string sourceConnection,
        CancellationToken cancellationToken)
    {
        InvalidatePlan();
        var generation = _generation;
        var facade = new LegacyMigrationFacade(
            sourceConnection,
            _productConnection,
            defaultCountryCallingCode: "+967");
        try
        {
            var summary = await facade.CreatePlanAsync(_reportPath, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // If InvalidatePlan ran during the await (for example, generation 3 becomes 4), the
            // summary is still returned but the plan is not kept. Cancellation after the await
            // also leaves nothing kept.
            if (generation == _generation && summary.BlockingIssueCount == 0)
            {
                _reviewed = facade;
            }
            return summary;
        }
        catch (Exception exception)
        {
            LogFailure(exception, "CreateFirstRunPlan");
            throw;
        }
    }

    public async Task<LegacyMigrationExecutionSummary> ApplyAsync(CancellationToken cancellationToken)
    {
        // Throws if no plan was kept, or if it was invalidated since.
        var facade = _reviewed
            ?? throw new InvalidOperationException("A reviewed first-run plan is required.");
        try
        {
            return await facade.ApplyReviewedPlanAsync(_reportPath, cancellationToken);
        }
        catch (Exception exception)
        {
            LogFailure(exception, "ApplyFirstRunPlan");
            throw;
        }
    }

    public async Task SkipAsync(CancellationToken cancellationToken)
    {
        try { await _stateStore.MarkSkippedAsync(cancellationToken); }
        catch (Exception exception)
        {
            LogFailure(exception, "SkipFirstRunImport");
            throw;
        }
    }

    public Task<bool> RequiresWizardAsync(CancellationToken cancellationToken)
        => _stateStore.RequiresWizardAsync(cancellationToken);

    public void InvalidatePlan()
    {
        _generation++;
        _reviewed = null;
    }

    /// <summary>
    /// Logs only the operation and exception type name, not the exception message.
    /// </summary>
    private void LogFailure(Exception exception, string operation)
    {
        _logger.LogError(
            DesktopLogEvents.OperationFailed,
            "Desktop first-run operation failed. DesktopOperation={DesktopOperation} FailureType={FailureType}",
            operation,
            exception.GetType().Name);
    }

    public void Dispose() => InvalidatePlan();
}
