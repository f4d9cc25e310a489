/*
 * Operations behind first-run setup: plan a migration from a source connection, apply or skip it,
 * check whether the wizard is required, or invalidate the plan.
 */
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Migration;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Startup;

public interface IFirstRunSetupOperations : System.IDisposable
{
    Task<LegacyMigrationSummary> CreatePlanAsync(string sourceConnection,
        CancellationToken cancellationToken);
    Task<LegacyMigrationExecutionSummary> ApplyAsync(CancellationToken cancellationToken);
    Task SkipAsync(CancellationToken cancellationToken);
    Task<bool> RequiresWizardAsync(CancellationToken cancellationToken);
    void InvalidatePlan();
}
