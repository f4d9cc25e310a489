/*
 * Tests the auto-reply router. HandlerFor maps action codes to use-case types, unknown actions are
 * dead-lettered, and the router still answers system requests when it is built with only the
 * system handler and excludes business queries. The Queue stub returns one claimed request on
 * every claim and records replies, failures and the includeBusinessQueries flag, so each test
 * reads the router's effect from those lists. The last test feeds a provider account's feature
 * list through ProductDbProviderEndpointSource into the exchange-rate handler and checks which
 * reply comes out.
 */
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.AutoReply;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Application;

public class AutoReplyRoutingTests
{
    /// <summary>
    /// Queue store that returns the same single request on every claim. Claiming by action and the
    /// document and template completions throw NotSupportedException, so a test fails if the router
    /// takes those paths.
    /// </summary>
    private sealed class Queue(ClaimedAutoReplyRequest request) : IAutoReplyRequestQueueStore
    {
        public List<(long Id, AutoReplyRequestState State)> Failed { get; } = [];
        public List<string> Replies { get; } = [];
        /// <summary>
        /// Stays null until ClaimAsync runs, then holds the includeBusinessQueries value that the
        /// router passed in.
        /// </summary>
        public bool? Business { get; private set; }
        public Task<IReadOnlyList<ClaimedAutoReplyRequest>> ClaimAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, bool includeBusinessQueries, CancellationToken cancellationToken)
        { Business = includeBusinessQueries; return Task.FromResult<IReadOnlyList<ClaimedAutoReplyRequest>>([request]); }
        public Task<IReadOnlyList<ClaimedAutoReplyRequest>> ClaimByActionAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, string actionCode, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<long> CompleteWithTextResponseAsync(ClaimedAutoReplyRequest request, string messageText, byte[] outgoingIdempotencyKey, CancellationToken cancellationToken)
        { Replies.Add(messageText); return Task.FromResult(1L); }
        public Task<long> CompleteWithDocumentResponseAsync(ClaimedAutoReplyRequest request, AutoReplyDocumentResponse response, byte[] outgoingIdempotencyKey, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<long> CompleteWithTemplateResponseAsync(ClaimedAutoReplyRequest request, PreparedTemplateDelivery template, byte[] outgoingIdempotencyKey, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task FailAsync(long autoReplyRequestId, Guid leaseToken, AutoReplyRequestState nextState, DateTime availableUtc, string error, CancellationToken cancellationToken)
        { Failed.Add((autoReplyRequestId, nextState)); return Task.CompletedTask; }
        public Task<int> RecoverExpiredAsync(CancellationToken cancellationToken) => Task.FromResult(0);
    }

    /// <summary>
    /// Builds a claimed request with id 3, the given action code and the given handler kind. The
    /// dead-letter test expects that id in Failed.
    /// </summary>
    private static ClaimedAutoReplyRequest Request(string action, AutoReplyHandlerKind kind = AutoReplyHandlerKind.BusinessQuery) =>
        new(3, 1, 1, action, kind, "", null, "", "", 1, Guid.NewGuid(), IncomingConversationType.Private, "967712345678", "", "c", "m", "d");

    [Theory]
    [InlineData("System.Menu", typeof(HandleSystemAutoReplyUseCase))]
    [InlineData("Account.Balance", typeof(HandleAccountBalanceAutoReplyUseCase))]
    [InlineData("Account.BalanceConfirmation", typeof(HandleBalanceConfirmationAutoReplyUseCase))]
    [InlineData("Statement.Detailed.Week", typeof(HandleStatementAutoReplyUseCase))]
    [InlineData("Transfer.LastIncoming", typeof(HandleLastActivityAutoReplyUseCase))]
    [InlineData("Currency.ExchangeRates", typeof(HandleExchangeRatesAutoReplyUseCase))]
    [InlineData("Report.Outgoing.SpecificMonth", typeof(HandleNotificationHistoryAutoReplyUseCase))]
    public void Action_code_picks_its_handler(string action, Type handler) =>
        Assert.Equal(handler, ProcessAutoReplyRequestsUseCase.HandlerFor(Request(action)));

    [Fact]
    public async Task Unknown_action_is_dead_lettered()
    {
        var queue = new Queue(Request("Unknown.Action"));
        // The seven handler arguments are null-forgiven because an unknown action is expected to
        // be dead-lettered without reaching a handler.
        var router = new ProcessAutoReplyRequestsUseCase(queue, null!, null!, null!, null!, null!, null!, null!);
        var result = await router.ExecuteAsync("worker", TimeSpan.FromMinutes(1), 10, true, new BusinessDate(2025, 1, 1), CancellationToken.None);
        // The single failure must name request 3 and move it straight to DeadLetter rather than to
        // a retry state.
        Assert.Equal((3L, AutoReplyRequestState.DeadLetter), Assert.Single(queue.Failed));
        // The first and last counts are 1 for the one claimed and dead-lettered request, and
        // nothing is counted as answered.
        Assert.Equal(new AutoReplyBatchResult(1, 0, 0, 1), result);
    }

    [Fact]
    public async Task Without_the_exchange_database_system_requests_are_still_answered()
    {
        // A StaticText request carries its reply text in the request itself, so the system handler
        // can answer it without any database store.
        var queue = new Queue(Request("Greeting", AutoReplyHandlerKind.StaticText) with { StaticText = "hello" });
        // The business handlers are passed as plain null, as in a worker built without the
        // exchange database. The system handler shares the queue, so its reply lands in Replies.
        var router = new ProcessAutoReplyRequestsUseCase(queue, new HandleSystemAutoReplyUseCase(null!, queue, null!), null, null, null, null, null, null);
        // Passing false for includeBusinessQueries must reach ClaimAsync, which the check on
        // queue.Business confirms.
        var result = await router.ExecuteAsync("worker", TimeSpan.FromMinutes(1), 10, false, new BusinessDate(2025, 1, 1), CancellationToken.None);
        Assert.Equal(new AutoReplyBatchResult(1, 1, 0, 0), result);
        Assert.False(queue.Business);
        Assert.Equal(["hello"], queue.Replies);
    }

    /// <summary>
    /// Provider account store whose active account lists the given plan features. Upserting is not
    /// expected, so it throws.
    /// </summary>
    private sealed class Accounts(params string[] features) : IProviderAccountStore
    {
        public Task<long> UpsertAsync(ProviderAccountMetadata metadata, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ActiveProviderAccount?> LoadActiveAsync(CancellationToken cancellationToken) =>
            Task.FromResult<ActiveProviderAccount?>(new(1, "Belritra", "https://gateway.test", "user", "company", features));
    }

    /// <summary>
    /// Supplies an empty list of enabled rates, so the reply is decided without any rate lines.
    /// </summary>
    private sealed class NoRates : IPublishedExchangeRateStore
    {
        public Task<IReadOnlyList<PublishedExchangeRateLine>> LoadEnabledAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<PublishedExchangeRateLine>>([]);
    }

    [Theory]
    [InlineData(new string[0], "خدمة إرسال الملفات غير متاحة ضمن اشتراك مزود الخدمة الحالي.")]
    [InlineData(new[] { "send files" }, "الخدمة غير فعالة حاليا")]
    public async Task Send_files_plan_feature_comes_from_the_provider_account(string[] features, string reply)
    {
        var queue = new Queue(Request("Currency.ExchangeRates"));
        // Only the rate store, the endpoint source and the queue are real. The other two
        // dependencies are null-forgiven.
        var handler = new HandleExchangeRatesAutoReplyUseCase(new NoRates(), null!, new ProductDbProviderEndpointSource(new Accounts(features)), null!, queue);
        await handler.ExecuteAsync(Request("Currency.ExchangeRates"), new BusinessDate(2025, 1, 1), CancellationToken.None);
        Assert.Equal([reply], queue.Replies);
    }
}
