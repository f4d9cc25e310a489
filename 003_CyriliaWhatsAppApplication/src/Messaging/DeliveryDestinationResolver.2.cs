/*
 * Turns a delivery policy and lists of enabled private phones and group ids into the message
 * destinations, with private phones listed before groups.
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
        Guard.NotNull(enabledPrivatePhones);
        Guard.NotNull(enabledGroupIds);

        var privatePhones = Normalize(enabledPrivatePhones);
        var groupIds = Normalize(enabledGroupIds);
        // Exceptions are trimmed and de-duplicated like the phones, so they match by exact ordinal
        // comparison.
        var groupOnly = new HashSet<string>(Normalize(groupOnlyPrivateExceptions ?? []), StringComparer.Ordinal);

        var destinations = new List<ResolvedMessageDestination>();
        if (policy is DeliveryDestinationPolicy.PrivateOnly or DeliveryDestinationPolicy.PrivateAndGroup)
        {
            destinations.AddRange(privatePhones.Select(x => new ResolvedMessageDestination(RecipientType.PrivatePhone, x)));
        }
        else if (policy == DeliveryDestinationPolicy.GroupOnly)
        {
            // Under GroupOnly, a phone still gets a private destination only if it is also an
            // exception: phones {a,b} with exceptions {b} give just b.
            destinations.AddRange(privatePhones.Where(groupOnly.Contains).Select(x => new ResolvedMessageDestination(RecipientType.PrivatePhone, x)));
        }

        if (policy is DeliveryDestinationPolicy.GroupOnly or DeliveryDestinationPolicy.PrivateAndGroup)
        {
            destinations.AddRange(groupIds.Select(x => new ResolvedMessageDestination(RecipientType.Group, x)));
        }

        // Any other policy value leaves this list empty.
        return destinations;
    }

    /// <summary>
    /// Drops null and blank entries, trims the rest and keeps one of each value, so " x" and "x"
    /// become one "x".
    /// </summary>
    private static IReadOnlyList<string> Normalize(IEnumerable<string> values) =>
        values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.Ordinal).ToArray();
}
