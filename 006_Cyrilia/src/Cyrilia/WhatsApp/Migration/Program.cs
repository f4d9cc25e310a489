using Cyrilia.WhatsApp.Configuration;
using Cyrilia.WhatsApp.Observability;

namespace Cyrilia.WhatsApp.Migration;

internal static class Program
{
    private const int Success = 0;
    private const int UsageFailure = 2;
    private const int SafetyBlock = 3;
    private const int OperationFailure = 4;

    public static async Task<int> Main(string[] args)
    {
        var dataRoot = Environment.GetEnvironmentVariable("CYRILIA_DATA_ROOT");
        if (string.IsNullOrWhiteSpace(dataRoot)) dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cyrilia", "WhatsApp");
        using var logging = CyriliaLogging.Start("LegacyMigration", dataRoot);
        var logger = logging.Logger.ForContext("SourceContext", "LegacyMigration");
        try
        {
            // The .env is loaded first because the options fall back to CYRILIA_LEGACY_DB and CYRILIA_PRODUCT_DB.
            DotEnvBootstrap.LoadForApplication(Path.Combine(dataRoot, "Config"), true);
            var options = MigrationOptions.Parse(args);
            logger.ForContext("EventId", MigrationLogEvents.Started).Information("Legacy migration started. Command={Command}", options.Command);
            var facade = new LegacyMigrationFacade(options.LegacyConnectionString, options.ProductConnectionString, options.DefaultCountryCallingCode);
            if (options.Command == "plan")
            {
                var plan = await facade.CreatePlanAsync(options.ReportPath, CancellationToken.None);
                logger.ForContext("EventId", MigrationLogEvents.PlanCreated).Information("Legacy migration plan created. PlanSha256={PlanSha256} Entities={Entities} Blocking={Blocking}", plan.PlanSha256, plan.EntityCount, plan.BlockingIssueCount);
                Console.WriteLine($"Plan {plan.PlanSha256} written to {plan.ReportPath}: {plan.EntityCount} entities, {plan.WarningCount} warnings, {plan.BlockingIssueCount} blocking issues.");
                return plan.BlockingIssueCount == 0 ? Success : SafetyBlock;
            }

            logger.ForContext("EventId", MigrationLogEvents.ApplyStarted).Information("Legacy migration apply started. Report={Report}", options.ReportPath);
            var result = await facade.ApplyReviewedPlanAsync(options.ReportPath, CancellationToken.None);
            logger.ForContext("EventId", MigrationLogEvents.ApplyCompleted).Information("Legacy migration applied. Run={Run} Changed={Changed} Unchanged={Unchanged}", result.MigrationRunId, result.InsertedOrUpdated, result.Unchanged);
            Console.WriteLine($"Migration run {result.MigrationRunId}: {result.InsertedOrUpdated} inserted or updated, {result.Unchanged} unchanged, {result.WarningCount} warnings.");
            return Success;
        }
        catch (MigrationUsageException exception)
        {
            logger.ForContext("EventId", MigrationLogEvents.UsageRejected).Warning("Legacy migration usage was rejected.");
            // Help and an empty command line throw without a message of their own.
            if (exception.Message != new MigrationUsageException().Message) Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine(MigrationUsageException.Help);
            return UsageFailure;
        }
        catch (Exception exception)
        {
            logger.ForContext("EventId", MigrationLogEvents.Failed).Error(exception, "Legacy migration failed.");
            Console.Error.WriteLine("Legacy migration failed: " + exception.Message);
            return OperationFailure;
        }
    }
}
