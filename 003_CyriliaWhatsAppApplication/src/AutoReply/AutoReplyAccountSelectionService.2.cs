/*
 * Chooses which linked account an auto-reply request should act on. It loads the request's
 * candidate accounts from the store, then parses the request's arguments using the business year
 * and the candidate count. It returns a selection that holds either the chosen candidate or a
 * message explaining why none was chosen. The checks run in a fixed order, and the first one that
 * decides returns.
 */
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class AutoReplyAccountSelectionService
{
    private readonly IAutoReplyAccountCandidateStore candidateStore;

    public AutoReplyAccountSelectionService(IAutoReplyAccountCandidateStore candidateStore)
    {
        this.candidateStore = candidateStore;
    }

    public async Task<AutoReplyAccountSelection> ResolveAsync(
        ClaimedAutoReplyRequest request,
        int businessYear,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<AutoReplyAccountCandidate> candidates =
            await candidateStore
                .LoadAsync(request.AutoReplyRequestId, cancellationToken)
                .ConfigureAwait(false);

        AutoReplyBusinessArguments args =
            AutoReplyBusinessArgumentParser.Parse(request.ActionCode, request.RawArgumentsText, businessYear, candidates.Count);

        // A parity review stops the request even when there is no validation error; in that case a
        // default message is used.
        if (args.RequiresParityReview)
        {
            return new(null, args, args.ValidationError
                ?? "الخدمة تحتاج مراجعة توافق قبل التنفيذ.");
        }

        if (!string.IsNullOrWhiteSpace(args.ValidationError))
        {
            return new(null, args, args.ValidationError);
        }

        if (candidates.Count == 0)
        {
            return new(null, args, "رقمكم غير مرتبط بحساب متاح لهذه الخدمة.");
        }

        // If the fixed account id matches no candidate, selection falls through to the later rules
        // instead of failing.
        if (request.NotificationAccountId is { } fixedId)
        {
            AutoReplyAccountCandidate? exact =
                candidates.FirstOrDefault(x => x.NotificationAccountId == fixedId);

            if (exact is not null)
            {
                return new(exact, args, null);
            }
        }

        if (candidates.Count == 1)
        {
            return new(candidates[0], args, null);
        }

        if (string.IsNullOrWhiteSpace(args.AccountNumber))
        {
            // The prompt shows the token the user typed, or the action code if that token is
            // blank.
            string commandPrefix = string.IsNullOrWhiteSpace(request.ParsedCommandToken)
                ? request.ActionCode
                : request.ParsedCommandToken;

            return new(null, args,
                $"يرجى تحديد رقم الحساب بهذه الصيغة: {commandPrefix}#رقم الحساب");
        }

        // Both sides are trimmed and compared ignoring case, and the first match wins. A candidate
        // with a null number never matches.
        AutoReplyAccountCandidate? selected = candidates.FirstOrDefault(x =>
            string.Equals(
                x.AccountNumber?.Trim(),
                args.AccountNumber.Trim(),
                StringComparison.OrdinalIgnoreCase));

        return selected is null
            ? new(null, args, "الرجاء التأكد من رقم الحساب.")
            : new(selected, args, null);
    }
}
