/*
 * Turns a claimed auto-reply request for one of three "last activity" actions into a single text
 * reply and completes the request in the queue with it. ExecuteAsync resolves the customer's
 * account, probes the exchange schema and reads the matching record through the source reader. It
 * then formats the reply with money options loaded from the optional settings reader. Every exit
 * that yields text, including error replies, goes through CompleteAsync, which attaches an
 * idempotency hash derived only from the request id and action code.
 */
using System.Globalization;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class HandleLastActivityAutoReplyUseCase
{
    private readonly AutoReplyAccountSelectionService accountSelection;
    private readonly ILastAccountActivitySourceReader sourceReader;
    private readonly IExchangeSchemaProbe schemaProbe;
    private readonly IAutoReplyRequestQueueStore queueStore;
    /// <summary>
    /// Optional; passed as is to MoneyFormatOptions.LoadAsync, which receives null when no settings
    /// reader was supplied.
    /// </summary>
    private readonly IProductSettingReader? settings;

    public HandleLastActivityAutoReplyUseCase(
        AutoReplyAccountSelectionService accountSelection,
        ILastAccountActivitySourceReader sourceReader,
        IExchangeSchemaProbe schemaProbe,
        IAutoReplyRequestQueueStore queueStore,
        IProductSettingReader? settings = null)
    {
        this.accountSelection = accountSelection;
        this.sourceReader = sourceReader;
        this.schemaProbe = schemaProbe;
        this.queueStore = queueStore;
        this.settings = settings;
    }

    /// <summary>
    /// Unsupported actions and a failed schema probe throw. Account, selection and capability
    /// problems are answered with fixed Arabic text and completed like a normal reply.
    /// </summary>
    public async Task<SystemAutoReplyHandleResult> ExecuteAsync(
        ClaimedAutoReplyRequest request,
        BusinessDate businessDate,
        CancellationToken cancellationToken)
    {
        // Rejects any action outside the three it handles before any lookup runs, so the later
        // switch never reaches its default arm.
        switch (request.ActionCode)
        {
            case "Transfer.LastOutgoing":
            case "Transfer.LastIncoming":
            case "Account.LastTransaction":
                break;
            default:
                throw new InvalidOperationException("Last activity handler received an unsupported action.");
        }

        AutoReplyAccountSelection selection = await accountSelection.ResolveAsync(
            request,
            businessDate.Year,
            cancellationToken).ConfigureAwait(false);
        // A selection error is completed with the original request, before the notification
        // account id is copied onto it.
        if (selection.ErrorResponseText is not null)
        {
            return await CompleteAsync(request, selection.ErrorResponseText, cancellationToken).ConfigureAwait(false);
        }

        // The exchange account id is stored as a string; a missing account or a value that is not
        // a valid long, such as an empty or non-numeric id, both give the same invalid-account
        // reply.
        if (selection.Account is null ||
            !long.TryParse(selection.Account.ExchangeAccountId, out long exchangeAccountId))
        {
            return await CompleteAsync(
                request,
                "تعذر تحديد حساب صالح للخدمة. يرجى مراجعة ربط الحساب.",
                cancellationToken).ConfigureAwait(false);
        }

        // The record copy carries the selected account's notification id into every later
        // CompleteAsync call.
        request = request with { NotificationAccountId = selection.Account.NotificationAccountId };

        Cyrilia.WhatsApp.Application.Integration.ExchangeSchemaCompatibility compatibility =
            await schemaProbe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        // A schema that is incompatible or has no flavor is treated as a failure and thrown, not
        // answered with a reply.
        if (!compatibility.IsCompatible || compatibility.SchemaFlavor is null)
        {
            throw new InvalidOperationException("Exchange schema compatibility check failed.");
        }

        // Each transfer action is checked against its own capability flag of the probe result;
        // when the flag is false, a fixed "service not available" reply is returned and no data is
        // read.
        if (string.Equals(request.ActionCode, "Transfer.LastOutgoing", StringComparison.Ordinal) &&
            !compatibility.SupportsTransfersReceiving)
        {
            return await CompleteAsync(
                request,
                "الخدمة غير متاحة على إصدار النظام المالي الحالي.",
                cancellationToken).ConfigureAwait(false);
        }

        if (string.Equals(request.ActionCode, "Transfer.LastIncoming", StringComparison.Ordinal) &&
            !compatibility.SupportsTransfersDelivering)
        {
            return await CompleteAsync(
                request,
                "الخدمة غير متاحة على إصدار النظام المالي الحالي.",
                cancellationToken).ConfigureAwait(false);
        }

        // Loaded once per request, just before formatting, so requests that end early never read
        // settings.
        var formatOptions = await MoneyFormatOptions.LoadAsync(settings, cancellationToken).ConfigureAwait(false);
        string text = request.ActionCode switch
        {
            "Transfer.LastOutgoing" => FormatLastOutgoing(
                await sourceReader.ReadLastOutgoingTransferAsync(compatibility, exchangeAccountId, cancellationToken).ConfigureAwait(false),
                formatOptions),
            "Transfer.LastIncoming" => FormatLastIncoming(
                await sourceReader.ReadLastIncomingTransferAsync(compatibility, exchangeAccountId, cancellationToken).ConfigureAwait(false),
                formatOptions),
            "Account.LastTransaction" => FormatLastEntry(
                await sourceReader.ReadLastEntryAsync(compatibility, exchangeAccountId, cancellationToken).ConfigureAwait(false),
                formatOptions),
            _ => throw new InvalidOperationException("Unreachable state."),
        };
        return await CompleteAsync(request, text, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Completes the request with the given text and returns the store's numeric result together
    /// with that text.
    /// </summary>
    private async Task<SystemAutoReplyHandleResult> CompleteAsync(
        ClaimedAutoReplyRequest request,
        string text,
        CancellationToken cancellationToken)
    {
        // For request id 42 and action Account.LastTransaction the input is
        // "AutoReply|42|Account.LastTransaction|Response|1". The reply text is not part of it, so
        // completing the same request twice produces the same hash.
        string idempotencyInput = "AutoReply|" +
            request.AutoReplyRequestId + "|" +
            request.ActionCode + "|" +
            "Response" + "|" +
            "1";
        byte[] idempotencyHash = Cyrilia.WhatsApp.Compatibility.CryptoCompat.Sha256(
            System.Text.Encoding.UTF8.GetBytes(idempotencyInput));

        long result = await queueStore.CompleteWithTextResponseAsync(
            request,
            text,
            idempotencyHash,
            cancellationToken).ConfigureAwait(false);
        return new SystemAutoReplyHandleResult(result, text);
    }

    /// <summary>
    /// A null row yields a fixed "no sent transfers" message. Otherwise one line per field is
    /// joined with Environment.NewLine, the date uses invariant yyyy-MM-dd and the amount is shown
    /// without its sign.
    /// </summary>
    private static string FormatLastOutgoing(LastTransferActivity? row, MoneyFormatOptions formatOptions) =>
        row is null
            ? "لا يوجد حوالات مرسلة من حسابكم لدينا"
            : string.Join(Environment.NewLine,
                "*عميلنا العزيز*",
                " بيانات اخر حوالة مرسلة ",
                "رقم الحوالة:" + row.PublicNumber,
                " التاريخ: " + row.BusinessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                " المبلغ:" + MoneyTextFormatter.Format(Math.Abs(row.Amount), formatOptions),
                "العملة:" + row.CurrencyName,
                " المستلم: " + (row.PartyName ?? string.Empty),
                " الجهة:" + (row.CounterpartyName ?? string.Empty));

    /// <summary>
    /// Same layout as the outgoing reply with sender and source labels. Missing party or
    /// counterparty names become empty text, so their label lines still appear.
    /// </summary>
    private static string FormatLastIncoming(LastTransferActivity? row, MoneyFormatOptions formatOptions) =>
        row is null
            ? "لا يوجد حوالات مستلمة لحسابكم لدينا"
            : string.Join(Environment.NewLine,
                "*عميلنا العزيز*",
                " بيانات اخر حوالة مستلمة ",
                "رقم الحوالة:" + row.PublicNumber,
                " التاريخ: " + row.BusinessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                " المبلغ:" + MoneyTextFormatter.Format(Math.Abs(row.Amount), formatOptions),
                "العملة:" + row.CurrencyName,
                " المرسل: " + (row.PartyName ?? string.Empty),
                "المصدر:" + (row.CounterpartyName ?? string.Empty));

    /// <summary>
    /// Shows the document name in bold parentheses, then the number, unsigned amount, currency and
    /// invariant date. A null row gives a fixed "no movements" message.
    /// </summary>
    private static string FormatLastEntry(LastAccountEntryActivity? row, MoneyFormatOptions formatOptions) =>
        row is null
            ? "لا توجد حركات على حسابكم لدينا"
            : string.Join(Environment.NewLine,
                "*عميلنا العزيز*",
                " بيانات اخر حركة على حسابكم لدينا ",
                "*(" + row.DocumentName + ")*",
                "الرقم:" + row.DocumentNumber,
                " المبلغ:" + MoneyTextFormatter.Format(Math.Abs(row.Amount), formatOptions),
                "العملة:" + row.CurrencyName,
                " التاريخ: " + row.BusinessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}
