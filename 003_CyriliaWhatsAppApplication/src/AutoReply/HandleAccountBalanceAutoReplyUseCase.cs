/*
 * Answers an account-balance auto-reply request by checking its action code, resolving the account
 * for the business year, probing the exchange schema, reading a balance snapshot and formatting it
 * as reply text. Account-selection problems end with a text reply to the requester, while a wrong
 * action code or a failed schema probe throws. Every reply goes through CompleteTextAsync, which
 * attaches a fingerprint and hands the text to the queue store.
 */
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using System.Text;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class HandleAccountBalanceAutoReplyUseCase
{
    private readonly AutoReplyAccountSelectionService _accountSelection;
    private readonly IAccountBalanceSourceReader _balanceReader;
    private readonly IExchangeSchemaProbe _schemaProbe;
    private readonly IProductSettingReader _settings;
    private readonly IAutoReplyRequestQueueStore _queueStore;

    public HandleAccountBalanceAutoReplyUseCase(AutoReplyAccountSelectionService accountSelection, IAccountBalanceSourceReader balanceReader, IExchangeSchemaProbe schemaProbe, IProductSettingReader settings, IAutoReplyRequestQueueStore queueStore)
    {
        _accountSelection = accountSelection;
        _balanceReader = balanceReader;
        _schemaProbe = schemaProbe;
        _settings = settings;
        _queueStore = queueStore;
    }

    public async Task<SystemAutoReplyHandleResult> ExecuteAsync(ClaimedAutoReplyRequest request, BusinessDate businessDate, CancellationToken cancellationToken)
    {
        // The comparison is ordinal, so a differently cased code such as "account.balance" is
        // rejected.
        if (!request.ActionCode.Equals("Account.Balance", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Account balance handler received an unsupported action.");
        }

        var selection = await _accountSelection.ResolveAsync(request, businessDate.Year, cancellationToken).ConfigureAwait(false);
        if (selection.ErrorResponseText is not null)
        {
            // A selection error is sent back to the requester as the reply instead of being
            // thrown.
            return await CompleteTextAsync(request, selection.ErrorResponseText, cancellationToken).ConfigureAwait(false);
        }

        // The exchange account id must parse as a long; a value such as "12A" gets the fixed
        // fallback reply instead.
        if (selection.Account is null || !long.TryParse(selection.Account.ExchangeAccountId, out var exchangeAccountId))
        {
            return await CompleteTextAsync(request, "تعذر تحديد حساب صالح للخدمة. يرجى مراجعة ربط الحساب.", cancellationToken).ConfigureAwait(false);
        }

        // The copied request carries the selected notification account into the completed
        // response, while the earlier error replies use the request as claimed.
        request = request with { NotificationAccountId = selection.Account.NotificationAccountId };
        var compatibility = await _schemaProbe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        // A compatible result without a schema flavor also counts as a failure.
        if (!compatibility.IsCompatible || compatibility.SchemaFlavor is null)
        {
            throw new InvalidOperationException("Exchange schema compatibility check failed.");
        }

        // The setting defaults to false when it is absent.
        var includeZeroBalances = await _settings.GetBooleanAsync("AutoReply.IncludeZeroBalances", fallback: false, cancellationToken).ConfigureAwait(false);
        var snapshot = await _balanceReader.ReadAsync(compatibility, exchangeAccountId, businessDate, includeZeroBalances, cancellationToken).ConfigureAwait(false);
        var moneyFormatOptions = await Formatting.MoneyFormatOptions.LoadAsync(_settings, cancellationToken).ConfigureAwait(false);
        return await CompleteTextAsync(request, AccountBalanceTextFormatter.Format(snapshot, moneyFormatOptions), cancellationToken).ConfigureAwait(false);
    }

    private async Task<SystemAutoReplyHandleResult> CompleteTextAsync(ClaimedAutoReplyRequest request, string text, CancellationToken cancellationToken)
    {
        // The payload uses only the request id and action code, so the fingerprint is the same
        // whatever the text is; for id 42 it is "AutoReply|42|Account.Balance|Response|1".
        var payload = $"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Response|1";
        var fingerprint = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(payload));
        var queued = await _queueStore.CompleteWithTextResponseAsync(request, text, fingerprint, cancellationToken).ConfigureAwait(false);
        // The result pairs the queue store's outcome with the text that was sent.
        return new(queued, text);
    }
}
