namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// Completed is false when a renewal failed; the operation is then cancelled and Value is default.
/// </summary>
public readonly record struct TemplateLeaseCall<T>(bool Completed, T? Value);

/// <summary>
/// Runs a provider call while renewing its lease every third of the lease duration.
/// </summary>
internal static class TemplateLeaseOperation
{
    public static async Task<TemplateLeaseCall<T>> RunAsync<T>(
        TimeSpan lease,
        Func<CancellationToken, Task<bool>> renew,
        Func<CancellationToken, Task<T>> operation,
        CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var call = operation(linked.Token);
        var interval = TimeSpan.FromTicks(Math.Max(lease.Ticks / 3, TimeSpan.TicksPerSecond));
        while (await Task.WhenAny(call, Task.Delay(interval, ct)).ConfigureAwait(false) != call)
        {
            ct.ThrowIfCancellationRequested();
            if (await renew(ct).ConfigureAwait(false)) continue;
            linked.Cancel();
            try { await call.ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            return new(false, default);
        }
        return new(true, await call.ConfigureAwait(false));
    }
}
