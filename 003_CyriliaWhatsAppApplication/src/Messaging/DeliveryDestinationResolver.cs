/*
 * Turns a delivery policy and lists of enabled phones and group ids into an ordered destination
 * list. Entries are trimmed, blanks dropped and duplicates removed before the policy picks which
 * lists contribute, and private phones are added before groups.
 */
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class DeliveryDestinationResolver
{
    public static IReadOnlyList<ResolvedMessageDestination> Resolve(
        DeliveryDestinationPolicy policy,
        IEnumerable<string> enabledPrivatePhones,
        IEnumerable<string> enabledGroupIds,
        IEnumerable<string>? groupOnlyPrivateExceptions = null)
    {
        Guard.NotNull(enabledPrivatePhones, nameof(enabledPrivatePhones));
        Guard.NotNull(enabledGroupIds, nameof(enabledGroupIds));
        var privatePhones = Normalize(enabledPrivatePhones);
        var groupIds = Normalize(enabledGroupIds);
        // A null exception list counts as empty, so GroupOnly then yields no private phones.
        var exceptions = new HashSet<string>(Normalize(groupOnlyPrivateExceptions ?? []), StringComparer.Ordinal);

        var result = new List<ResolvedMessageDestination>();
        if (policy is DeliveryDestinationPolicy.PrivateOnly or DeliveryDestinationPolicy.PrivateAndGroup)
        {
            result.AddRange(privatePhones.Select(x => new ResolvedMessageDestination(RecipientType.PrivatePhone, x)));
        }
        else if (policy == DeliveryDestinationPolicy.GroupOnly)
        {
            // Under GroupOnly a phone is kept only if it also appears, after the same normalizing,
            // in the exception list; phones " 555 " and "777" with exception "555" give just
            // "555".
            result.AddRange(privatePhones.Where(exceptions.Contains).Select(x => new ResolvedMessageDestination(RecipientType.PrivatePhone, x)));
        }

        if (policy is DeliveryDestinationPolicy.GroupOnly or DeliveryDestinationPolicy.PrivateAndGroup)
        {
            result.AddRange(groupIds.Select(x => new ResolvedMessageDestination(RecipientType.Group, x)));
        }

        return result;
    }

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so " a" and "a " collapse to one "a".
    /// </summary>
    private static IReadOnlyList<string> Normalize(IEnumerable<string> values) =>
        values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.Ordinal).ToArray();
}
