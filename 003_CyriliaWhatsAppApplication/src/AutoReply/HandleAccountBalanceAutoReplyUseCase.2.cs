/*
 * Answers a claimed auto-reply request for an account balance: it checks the action, resolves the
 * account for the business year, checks that the exchange schema is compatible, reads a balance
 * snapshot and formats it as text. Every returned reply, including account-selection errors, goes
 * through CompleteTextAsync, which completes the queued request with that text and a SHA-256 key
 * built from the request id and action. An unsupported action or a failed schema check throws
 * instead.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Intake;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class HandleAccountBalanceAutoReplyUseCase
{
    private readonly AutoReplyAccountSelectionService accountSelection;
    private readonly IAccountBalanceSourceReader balanceReader;
    private readonly IExchangeSchemaProbe schemaProbe;
    private readonly IProductSettingReader settings;
    private readonly IAutoReplyRequestQueueStore queueStore;

    public HandleAccountBalanceAutoReplyUseCase(AutoReplyAccountSelectionService accountSelection, IAccountBalanceSourceReader balanceReader, IExchangeSchemaProbe schemaProbe, IProductSettingReader settings, IAutoReplyRequestQueueStore queueStore)
    {
        this.accountSelection = accountSelection;
        this.balanceReader = balanceReader;
        this.schemaProbe = schemaProbe;
        this.settings = settings;
        this.queueStore = queueStore;
    }

    public async Task<SystemAutoReplyHandleResult> ExecuteAsync(ClaimedAutoReplyRequest request, BusinessDate businessDate, CancellationToken cancellationToken)
    {
        if (!request.ActionCode.Equals("Account.Balance", StringComparison.Ordinal)) throw new InvalidOperationException("Account balance handler received an unsupported action.");
        AutoReplyAccountSelection selection = await accountSelection.ResolveAsync(request, businessDate.Year, cancellationToken).ConfigureAwait(false);
        // A selection error is sent back to the user as the reply, and the request is completed
        // rather than failed.
        if (selection.ErrorResponseText != null) return await CompleteTextAsync(request, selection.ErrorResponseText, cancellationToken).ConfigureAwait(false);
        // A missing account or a non-numeric exchange id also ends in a fixed reply text, since
        // the balance reader needs a long id.
        if (selection.Account == null || !long.TryParse(selection.Account.ExchangeAccountId, out long exchangeAccountId)) return await CompleteTextAsync(request, "تعذر تحديد حساب صالح للخدمة. يرجى مراجعة ربط الحساب.", cancellationToken).ConfigureAwait(false);
        // The copy carries the selected notification account into the completion call.
        request = request with { NotificationAccountId = selection.Account.NotificationAccountId };
        ExchangeSchemaCompatibility compatibility = await schemaProbe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        if (!compatibility.IsCompatible || !compatibility.SchemaFlavor.HasValue) throw new InvalidOperationException("Exchange schema compatibility check failed.");
        // The reading passes false as the fallback value for this setting.
        bool includeZeroBalances = await settings.GetBooleanAsync("AutoReply.IncludeZeroBalances", false, cancellationToken).ConfigureAwait(false);
        AccountBalanceSnapshot snapshot = await balanceReader.ReadAsync(compatibility, exchangeAccountId, businessDate, includeZeroBalances, cancellationToken).ConfigureAwait(false);
        return await CompleteTextAsync(request, AccountBalanceTextFormatter.Format(snapshot), cancellationToken).ConfigureAwait(false);
    }

    private async Task<SystemAutoReplyHandleResult> CompleteTextAsync(ClaimedAutoReplyRequest request, string text, CancellationToken cancellationToken)
    {
        // The key depends only on the request id and action, so repeated completions share one
        // hash. For example, request 42 gives "AutoReply|42|Account.Balance|Response|1".
        string idem = $"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Response|1";
        CommandEnvelopeResult result = await queueStore.CompleteWithTextResponseAsync(request, text, CryptoCompat.Sha256(Encoding.UTF8.GetBytes(idem)), cancellationToken).ConfigureAwait(false);
        return new(result, text);
    }
}
