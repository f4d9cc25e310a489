/*
 * Decides Product DB compatibility for the worker: loads a JSON policy embedded in the assembly,
 * reads the current schema state through the given connection factory, and returns the shared
 * evaluator's decision on the two.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

namespace Cyrilia.WhatsApp.Worker;

internal static class WorkerProductSchemaGuard
{
    internal static async Task<UpdateCompatibilityDecision> EvaluateAsync(ISqlConnectionFactory connectionFactory, CancellationToken cancellationToken)
    {
        using Stream resource = typeof(WorkerProductSchemaGuard).Assembly.GetManifestResourceStream(
            "Cyrilia.WhatsApp.Worker.ProductSchemaPolicy.json")
            ?? throw new InvalidOperationException("Worker Product DB compatibility policy is missing.");
        using var reader = new StreamReader(resource);
        string json = await reader.ReadToEndAsync();
        // Property matching ignores case, and a JSON null document also throws.
        UpdateCompatibilityPolicy policy = System.Text.Json.JsonSerializer.Deserialize<UpdateCompatibilityPolicy>(
            json,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Worker Product DB compatibility policy is invalid.");
        ProductSchemaState state = await new ProductSchemaStateProvider(connectionFactory).ReadAsync(cancellationToken).ConfigureAwait(false);
        return UpdateCompatibilityEvaluator.Evaluate(state, policy);
    }
}
