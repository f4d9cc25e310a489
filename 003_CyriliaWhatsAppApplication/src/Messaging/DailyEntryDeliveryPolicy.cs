/*
 * Works out where a daily entry goes and with which display settings, or why it cannot be sent.
 * Group addresses are trimmed and blank ones dropped before DeliveryDestinationResolver chooses
 * the destinations from the policy, phones and private exceptions. Each private phone takes the
 * account-level flags passed in, and each group takes its own configured record. Failures come
 * back as a resolution with no destinations and a reason string, not as an exception.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Domain.Messaging;

public sealed record DeliveryAttemptHandle(long DeliveryAttemptId, int AttemptNo);
public sealed record DailyEntryDestinationPolicy(
    RecipientType RecipientType, string RecipientAddress, bool ShowBalance,
    TransferDeliveryContentMode ContentMode, RenderOutputFormat RenderFormat,
    long? WhatsAppGroupId, string PolicySource, long? GroupLinkId = null);
public sealed record DailyEntryPolicyResolution(
    IReadOnlyList<DailyEntryDestinationPolicy> Destinations, string? BlockedReason);
public static class DailyEntryDeliveryPolicy
{
    public static DailyEntryPolicyResolution Resolve(DeliveryDestinationPolicy policy,
        IEnumerable<string> phones, bool showBalance, TransferDeliveryContentMode contentMode,
        RenderOutputFormat renderFormat, IEnumerable<DailyEntryDestinationPolicy> groups,
        IEnumerable<string> privateExceptions)
    {
        // An out-of-range numeric value cast to the policy enum is caught here, before any
        // destination work.
        if (!Enum.IsDefined(policy)) return Block("InvalidDailyEntryDestinationPolicy");
        // Trimming here lets the address lookup below compare resolver output with the trimmed
        // group addresses.
        var groupList = groups.Where(x => !string.IsNullOrWhiteSpace(x.RecipientAddress))
            .Select(x => x with { RecipientAddress = x.RecipientAddress.Trim() }).ToArray();
        var destinations = DeliveryDestinationResolver.Resolve(policy, phones,
            groupList.Select(x => x.RecipientAddress), privateExceptions);
        var decisions = new List<DailyEntryDestinationPolicy>();
        foreach (var destination in destinations)
        {
            if (destination.RecipientType == RecipientType.PrivatePhone)
                decisions.Add(new(destination.RecipientType, destination.RecipientAddress,
                    showBalance, contentMode, renderFormat, null, "AccountOperationSetting", null));
            else
            {
                // Several group records may share one address. The first is taken, and any
                // difference in the compared fields blocks the whole resolution. For example, two
                // records for the same group, one with ShowBalance true and one false, give
                // DailyEntryDestinationPolicyConflict. PolicySource is not compared.
                var matches = groupList.Where(x => x.RecipientAddress == destination.RecipientAddress).ToArray();
                var accepted = matches[0];
                if (matches.Any(x => x.ShowBalance != accepted.ShowBalance ||
                    x.ContentMode != accepted.ContentMode ||
                    x.RenderFormat != accepted.RenderFormat ||
                    x.WhatsAppGroupId != accepted.WhatsAppGroupId ||
                    x.GroupLinkId != accepted.GroupLinkId)) return Block("DailyEntryDestinationPolicyConflict");
                decisions.Add(accepted);
            }
        }
        if (decisions.Count == 0) return Block("NoEnabledDailyEntryDestination");
        // This runs after the loop because group records carry their own content mode and render
        // format, not only the arguments passed in.
        if (decisions.Any(x => !Enum.IsDefined(x.ContentMode) ||
            !Enum.IsDefined(x.RenderFormat)))
            return Block("InvalidDailyEntryContentPolicy");
        return new(decisions, null);
    }
    private static DailyEntryPolicyResolution Block(string reason) =>
        new([], reason);
}
public sealed class DailyEntryPolicyChangedException : InvalidOperationException
{
    public DailyEntryPolicyChangedException() : base("DailyEntryPolicyChanged") { }
}
