/*
 * Checks how the worker starts and runs. An unsafe schema decision or an unreachable product
 * database must be logged and end with a distinct exit code before any host is built. A failing
 * pass of a periodic loop must be logged without stopping the loop. Logging goes to an in-memory
 * logger whose messages the tests search.
 */
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Worker;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Worker;

public sealed class WorkerHostTests
{
    [Fact]
    public async Task Unsafe_schema_logs_the_reason_and_starts_no_host()
    {
        var logger = new ListLogger();
        // Schema 20 against a required 31 gives a blocked decision that carries its reason text.
        var decision = new UpdateCompatibilityDecision(UpdateCompatibilityDisposition.BlockedSchemaTooOld, 20, 31, 31, "Product DB schema 20 is older.");

        // The host factory throws if it is ever called, so a normal return shows no host started.
        int exitCode = await Program.RunAsync(_ => Task.FromResult(decision), () => throw new Xunit.Sdk.XunitException("host started"), logger);

        // A blocked schema exits with code 3, and the log carries both the reason and the
        // disposition name.
        Assert.Equal(3, exitCode);
        Assert.Contains(logger.Messages, m => m.Contains("Product DB schema 20 is older.") && m.Contains("BlockedSchemaTooOld"));
    }

    [Fact]
    public async Task Unreachable_product_database_is_logged_and_starts_no_host()
    {
        var logger = new ListLogger();

        // An exception while getting the decision exits with code 4 instead of propagating.
        int exitCode = await Program.RunAsync(_ => throw new TimeoutException("no server"), () => throw new Xunit.Sdk.XunitException("host started"), logger);

        Assert.Equal(4, exitCode);
        Assert.Contains(logger.Messages, m => m.Contains("can't be reached"));
    }

    [Fact]
    public async Task Failing_pass_is_logged_and_the_loop_goes_on()
    {
        var logger = new ListLogger();
        var secondPass = new TaskCompletionSource();
        int calls = 0;
        // A 10 ms interval keeps the test short. The first pass throws and the second completes
        // the signal.
        var loop = new WorkerLoop("Probe", TimeSpan.FromMilliseconds(10), _ =>
        {
            if (++calls == 1) throw new InvalidOperationException("first pass fails");
            secondPass.TrySetResult();
            return Task.CompletedTask;
        }, logger);

        await loop.StartAsync(CancellationToken.None);
        // The ten-second limit stops a halted loop from hanging the test.
        await secondPass.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await loop.StopAsync(CancellationToken.None);

        Assert.Contains(logger.Messages, m => m.Contains("Probe failed"));
    }

    /// <summary>
    /// Records each formatted message. Scopes are ignored and every level is enabled.
    /// </summary>
    private sealed class ListLogger : ILogger
    {
        public List<string> Messages { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The lock is needed because the loop logs from its own thread while the test reads
            // the list.
            lock (Messages) Messages.Add(formatter(state, exception));
        }
    }
}
