/*
 * Turns a destination policy, phone list, group policies and private exceptions into per-recipient
 * delivery settings for one event, or into a blocked result with a reason code. Group entries are
 * trimmed and blank ones dropped before DeliveryDestinationResolver picks the identities. Private
 * phones take the caller's shared settings, while each group takes its own entry, which must agree
 * across duplicates. Failures return a reason instead of throwing.
 */
using Cyrilia.WhatsApp.Application.Rendering;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class DailyEntryDeliveryPolicy
{
    /// <summary>
    /// Resolves the immutable per-recipient delivery contract for one DailyEntryStored event.
    /// </summary>
    public static DailyEntryPolicyResolution Resolve(
        DeliveryDestinationPolicy policy,
        IEnumerable<string> phones,
        bool showBalance,
        TransferDeliveryContentMode contentMode,
        RenderOutputFormat renderFormat,
        IEnumerable<DailyEntryDestinationPolicy> groups,
        IEnumerable<string> privateExceptions)
    {
        // Any policy whose byte value is above 2 is rejected before the resolver sees it.
        if ((byte)policy > 2) return Block("InvalidDailyEntryDestinationPolicy");
        // Trimming here keeps group addresses identical to those passed to the resolver, so the
        // exact string match below finds them.
        var normalizedGroups = groups
            .Where(x => !string.IsNullOrWhiteSpace(x.RecipientAddress))
            .Select(x => x with { RecipientAddress = x.RecipientAddress.Trim() })
            .ToArray();
        var identities = DeliveryDestinationResolver.Resolve(
            policy,
            phones,
            normalizedGroups.Select(x => x.RecipientAddress),
            privateExceptions);
        var output = new List<DailyEntryDestinationPolicy>();
        foreach (var destination in identities)
        {
            // Private phones get no group id and use the caller's account-wide balance, content
            // and format values, tagged AccountOperationSetting.
            if (destination.RecipientType == Cyrilia.WhatsApp.Domain.Messaging.RecipientType.PrivatePhone)
            {
                output.Add(new DailyEntryDestinationPolicy(
                    destination.RecipientType,
                    destination.RecipientAddress,
                    showBalance,
                    contentMode,
                    renderFormat,
                    null,
                    "AccountOperationSetting"));
                continue;
            }
            // The same group address listed twice, for example once with ShowBalance true and once
            // false, blocks the whole event rather than picking one.
            var matches = normalizedGroups
                .Where(x => x.RecipientAddress == destination.RecipientAddress).ToArray();
            var first = matches[0];
            if (matches.Any(x => x.ShowBalance != first.ShowBalance ||
                                 x.ContentMode != first.ContentMode ||
                                 x.RenderFormat != first.RenderFormat ||
                                 x.WhatsAppGroupId != first.WhatsAppGroupId ||
                                 x.GroupLinkId != first.GroupLinkId)) return Block("DailyEntryDestinationPolicyConflict");
            output.Add(first);
        }
        if (output.Count == 0) return Block("NoEnabledDailyEntryDestination");
        // Content and format are checked on the final list, so the caller's contentMode and
        // renderFormat are validated through private phones too.
        return output.Any(x => (byte)x.ContentMode > 2 ||
                               x.RenderFormat is not RenderOutputFormat.Jpeg and not RenderOutputFormat.Png)
            ? Block("InvalidDailyEntryContentPolicy")
            : new DailyEntryPolicyResolution(output);
    }
    /// <summary>
    /// A blocked result carries an empty destination list plus its reason code.
    /// </summary>
    private static DailyEntryPolicyResolution Block(string reason) => new(
        Array.Empty<DailyEntryDestinationPolicy>(),
        reason);
}
