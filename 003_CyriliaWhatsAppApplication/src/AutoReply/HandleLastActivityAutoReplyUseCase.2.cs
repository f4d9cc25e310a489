/*
 * Answers a claimed auto-reply request for the account's last outgoing transfer, last incoming
 * transfer or last account entry, and finishes it with a text reply. The flow is: check the action
 * code, resolve the account for the business year, parse its exchange account id, probe the
 * exchange schema, check that the schema supports the action, read one activity row, format it and
 * complete the request. Each handled path, including selection errors and missing capabilities,
 * ends in CompleteAsync. An unsupported action or an incompatible schema throws instead, so the
 * request is left uncompleted here.
 */
using System.Globalization;

using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class HandleLastActivityAutoReplyUseCase
{
    private readonly AutoReplyAccountSelectionService accountSelection;
    private readonly ILastAccountActivitySourceReader sourceReader;
    private readonly IExchangeSchemaProbe schemaProbe;
    private readonly IAutoReplyRequestQueueStore queueStore;

    public HandleLastActivityAutoReplyUseCase(
        AutoReplyAccountSelectionService accountSelection,
        ILastAccountActivitySourceReader sourceReader,
        IExchangeSchemaProbe schemaProbe,
        IAutoReplyRequestQueueStore queueStore)
    {
        this.accountSelection = accountSelection;
        this.sourceReader = sourceReader;
        this.schemaProbe = schemaProbe;
        this.queueStore = queueStore;
    }

    /// <summary>
    /// Returns the queue store's completion result together with the exact text that was sent.
    /// </summary>
    public async Task<SystemAutoReplyHandleResult> ExecuteAsync(
        ClaimedAutoReplyRequest request,
        BusinessDate businessDate,
        CancellationToken cancellationToken)
    {
        // Guards the switch below, so its default branch can only be reached if this list and the
        // switch cases drift apart.
        if (request.ActionCode is not "Transfer.LastOutgoing" and not "Transfer.LastIncoming" and not "Account.LastTransaction")
        {
            throw new InvalidOperationException("Last activity handler received an unsupported action.");
        }

        // Only the year of the business date reaches account selection.
        var selection = await this.accountSelection.ResolveAsync(
            request,
            businessDate.Year,
            cancellationToken).ConfigureAwait(false);
        // A selection error is sent to the user as the reply, and the request is completed rather
        // than failed.
        if (selection.ErrorResponseText is not null)
        {
            return await this.CompleteAsync(
                request,
                selection.ErrorResponseText,
                cancellationToken).ConfigureAwait(false);
        }

        // A missing account or a non-numeric exchange id such as "A12" gets a fixed Arabic reply;
        // otherwise the parsed long is the key for every read below.
        if (selection.Account is null
            || !long.TryParse(selection.Account.ExchangeAccountId, out var exchangeAccountId))
        {
            return await this.CompleteAsync(
                request,
                "تعذر تحديد حساب صالح للخدمة. يرجى مراجعة ربط الحساب.",
                cancellationToken).ConfigureAwait(false);
        }

        // Creates a copy carrying the selected notification account, so the completion below
        // records which account answered.
        request = request with { NotificationAccountId = selection.Account.NotificationAccountId };

        // The schema is probed on each request, and its flavor is passed to the reader; a null
        // flavor counts as incompatible.
        var schema = await this.schemaProbe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        if (!schema.IsCompatible || schema.SchemaFlavor is null)
        {
            throw new InvalidOperationException("Exchange schema compatibility check failed.");
        }

        // Each transfer action depends on its own schema capability flag; without it the user gets
        // a "service unavailable" reply instead of a failed query.
        if (request.ActionCode == "Transfer.LastOutgoing"
            && !schema.SupportsTransfersReceiving)
        {
            return await this.CompleteAsync(
                request,
                "الخدمة غير متاحة على إصدار النظام المالي الحالي.",
                cancellationToken).ConfigureAwait(false);
        }
        if (request.ActionCode == "Transfer.LastIncoming"
            && !schema.SupportsTransfersDelivering)
        {
            return await this.CompleteAsync(
                request,
                "الخدمة غير متاحة على إصدار النظام المالي الحالي.",
                cancellationToken).ConfigureAwait(false);
        }

        string responseText;
        switch (request.ActionCode)
        {
            case "Transfer.LastOutgoing":
                responseText = FormatLastOutgoing(
                    await this.sourceReader.ReadLastOutgoingTransferAsync(
                        schema,
                        exchangeAccountId,
                        cancellationToken).ConfigureAwait(false));
                break;
            case "Transfer.LastIncoming":
                responseText = FormatLastIncoming(
                    await this.sourceReader.ReadLastIncomingTransferAsync(
                        schema,
                        exchangeAccountId,
                        cancellationToken).ConfigureAwait(false));
                break;
            case "Account.LastTransaction":
                responseText = FormatLastEntry(
                    await this.sourceReader.ReadLastEntryAsync(
                        schema,
                        exchangeAccountId,
                        cancellationToken).ConfigureAwait(false));
                break;
            default:
                throw new InvalidOperationException("Unreachable state.");
        }

        return await this.CompleteAsync(
            request,
            responseText,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a deterministic key, e.g. request 42 with "Account.LastTransaction" gives
    /// "AutoReply|42|Account.LastTransaction|Response|1", and hashes its UTF-8 bytes with SHA-256.
    /// A retry of the same request and action therefore passes the store the same hash.
    /// </summary>
    private async Task<SystemAutoReplyHandleResult> CompleteAsync(
        ClaimedAutoReplyRequest request,
        string text,
        CancellationToken cancellationToken)
    {
        var idempotency = $"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Response|1";
        var hash = CryptoCompat.Sha256(
            System.Text.Encoding.UTF8.GetBytes(idempotency));
        var result = await this.queueStore.CompleteWithTextResponseAsync(
            request,
            text,
            hash,
            cancellationToken).ConfigureAwait(false);
        return new SystemAutoReplyHandleResult(result, text);
    }

    /// <summary>
    /// A null row means no outgoing transfer exists and yields a fixed message. Otherwise it builds
    /// labelled lines joined by Environment.NewLine, so the separator depends on the host. Math.Abs
    /// drops the sign, and "#,0.####" gives -12345.6789 → "12,345.6789", 1500 → "1,500" and 0.12345
    /// → "0.1235". Dates are yyyy-MM-dd under the invariant culture.
    /// </summary>
    private static string FormatLastOutgoing(LastTransferActivity? row)
    {
        if (row is null)
        {
            return "لا يوجد حوالات مرسلة من حسابكم لدينا";
        }

        var lineBreak = Environment.NewLine;
        return string.Join(
            lineBreak,
            "*عميلنا العزيز*",
            " بيانات اخر حوالة مرسلة ",
            $"رقم الحوالة:{row.PublicNumber}",
            $" التاريخ: {row.BusinessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}",
            $" المبلغ:{Math.Abs(row.Amount).ToString("#,0.####", CultureInfo.InvariantCulture)}",
            $"العملة:{row.CurrencyName}",
            $" المستلم: {row.PartyName ?? string.Empty}",
            $" الجهة:{row.CounterpartyName ?? string.Empty}");
    }

    /// <summary>
    /// Same layout and number formats as the outgoing reply, but with sender and source labels for
    /// the party and counterparty. A null party or counterparty name prints as an empty value.
    /// </summary>
    private static string FormatLastIncoming(LastTransferActivity? row)
    {
        if (row is null)
        {
            return "لا يوجد حوالات مستلمة لحسابكم لدينا";
        }

        var lineBreak = Environment.NewLine;
        return string.Join(
            lineBreak,
            "*عميلنا العزيز*",
            " بيانات اخر حوالة مستلمة ",
            $"رقم الحوالة:{row.PublicNumber}",
            $" التاريخ: {row.BusinessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}",
            $" المبلغ:{Math.Abs(row.Amount).ToString("#,0.####", CultureInfo.InvariantCulture)}",
            $"العملة:{row.CurrencyName}",
            $" المرسل: {row.PartyName ?? string.Empty}",
            $"المصدر:{row.CounterpartyName ?? string.Empty}");
    }

    /// <summary>
    /// Shows the document name wrapped in asterisks, then its number, absolute amount, currency and
    /// date. A null row yields the fixed "no movements" message.
    /// </summary>
    private static string FormatLastEntry(LastAccountEntryActivity? row)
    {
        if (row is null)
        {
            return "لا توجد حركات على حسابكم لدينا";
        }

        var lineBreak = Environment.NewLine;
        return string.Join(
            lineBreak,
            "*عميلنا العزيز*",
            " بيانات اخر حركة على حسابكم لدينا ",
            $"*({row.DocumentName})*",
            $"الرقم:{row.DocumentNumber}",
            $" المبلغ:{Math.Abs(row.Amount).ToString("#,0.####", CultureInfo.InvariantCulture)}",
            $"العملة:{row.CurrencyName}",
            $" التاريخ: {row.BusinessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
    }
}
