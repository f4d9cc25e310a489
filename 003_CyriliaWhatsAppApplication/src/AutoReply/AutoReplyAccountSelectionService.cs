/*
 * Chooses which linked account an auto-reply request acts on. ResolveAsync loads the request's
 * candidates from the store and parses the action arguments using the candidate count. It returns
 * early with an error text when parity review is needed, validation fails or there are no
 * candidates. Otherwise it picks a candidate by the request's fixed id, by being the only one, or
 * by account number. SelectAsync then checks any work stamp against the catalog reader before
 * returning a selection with no error text.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record AutoReplyAccountCandidate(
    long NotificationAccountId,
    string ExchangeAccountId,
    string AccountNumber,
    string AccountName)
{
    /// <summary>
    /// Optional. When it is set, SelectAsync needs the catalog reader and checks the stamp through
    /// AccountSourceBindingGuard before it returns the candidate.
    /// </summary>
    public AccountWorkStamp? WorkStamp { get; init; }
}

public sealed record AutoReplyAccountSelection(
    AutoReplyAccountCandidate? Account,
    AutoReplyBusinessArguments Arguments,
    string? ErrorResponseText);

public sealed class AutoReplyAccountSelectionService
{
    private IAutoReplyAccountCandidateStore _candidateStore;
    /// <summary>
    /// May be null. Only a candidate with a WorkStamp needs it, and then a null reader makes
    /// SelectAsync throw.
    /// </summary>
    private IExchangeAccountCatalogReader? _source;

    public AutoReplyAccountSelectionService(
        IAutoReplyAccountCandidateStore candidateStore,
        IExchangeAccountCatalogReader? source = null)
    {
        _candidateStore = candidateStore;
        _source = source;
    }

    public async Task<AutoReplyAccountSelection> ResolveAsync(
        ClaimedAutoReplyRequest request,
        int businessYear,
        CancellationToken cancellationToken)
    {
        var candidates = await _candidateStore.LoadAsync(
            request.AutoReplyRequestId,
            cancellationToken).ConfigureAwait(false);

        // The count is also passed to the parser, so the argument rules can depend on how many
        // accounts are linked.
        var headcount = candidates.Count;
        var arguments = AutoReplyBusinessArgumentParser.Parse(
            request.ActionCode,
            request.RawArgumentsText,
            businessYear,
            headcount);

        // Parity review is checked before the general validation error. Its message falls back to
        // a fixed text when the parser set none.
        if (arguments.RequiresParityReview)
        {
            return new AutoReplyAccountSelection(
                null,
                arguments,
                arguments.ValidationError ?? "الخدمة تحتاج مراجعة توافق قبل التنفيذ.");
        }

        if (!string.IsNullOrWhiteSpace(arguments.ValidationError))
            return new AutoReplyAccountSelection(null, arguments, arguments.ValidationError);

        // This is checked only after the argument checks, so an argument error is reported before
        // the no-account message.
        if (headcount == 0)
        {
            return new AutoReplyAccountSelection(
                null,
                arguments,
                "رقمكم غير مرتبط بحساب متاح لهذه الخدمة.");
        }

        // A request already bound to an account must still find that id among the candidates. If
        // the id is gone, this throws instead of falling back to another account.
        if (request.NotificationAccountId is { } fixedId)
        {
            var candidate = candidates.FirstOrDefault(c => c.NotificationAccountId == fixedId);
            if (candidate is null)
                throw new AccountWorkChangedException("ACCOUNT_SELECTION_CHANGED");
            return await SelectAsync(candidate, arguments, cancellationToken)
                .ConfigureAwait(false);
        }

        // A single candidate is taken without needing an account number.
        if (headcount == 1)
        {
            return await SelectAsync(candidates[0], arguments, cancellationToken)
                .ConfigureAwait(false);
        }

        if (string.IsNullOrWhiteSpace(arguments.AccountNumber))
        {
            // For example, with an empty ParsedCommandToken and ActionCode "X", the message shows
            // "X#" followed by the account-number placeholder.
            var formatToken = string.IsNullOrWhiteSpace(request.ParsedCommandToken)
                ? request.ActionCode
                : request.ParsedCommandToken;
            return new AutoReplyAccountSelection(
                null,
                arguments,
                $"يرجى تحديد رقم الحساب بهذه الصيغة: {formatToken}#رقم الحساب");
        }

        // Both sides are trimmed and case is ignored. If account numbers repeat, the first match
        // wins.
        var selected = candidates.FirstOrDefault(x => string.Equals(
            x.AccountNumber?.Trim(),
            arguments.AccountNumber.Trim(),
            StringComparison.OrdinalIgnoreCase));

        return selected is null
            ? new AutoReplyAccountSelection(null, arguments, "الرجاء التأكد من رقم الحساب.")
            : await SelectAsync(selected, arguments, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a selection with a null error text, or throws AccountWorkChangedException when the
    /// stamp cannot be checked.
    /// </summary>
    private async Task<AutoReplyAccountSelection> SelectAsync(
        AutoReplyAccountCandidate candidate,
        AutoReplyBusinessArguments arguments,
        CancellationToken cancellationToken)
    {
        if (candidate.WorkStamp is not null)
        {
            if (_source is null)
                throw new AccountWorkChangedException("ACCOUNT_SOURCE_UNAVAILABLE");

            await AccountSourceBindingGuard.RequireAsync(
                _source,
                candidate.WorkStamp,
                cancellationToken).ConfigureAwait(false);
        }

        return new AutoReplyAccountSelection(candidate, arguments, null);
    }
}
