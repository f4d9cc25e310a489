/*
 * Cuts a list into consecutive arrays of at most MaximumListSize items, so 2500 values give 1000,
 * 1000 and 500; an empty list yields one empty array rather than none.
 */
using System.Collections.Generic;
using System.Linq;
namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;

internal static class TransferSourceBatching
{
    internal const int MaximumListSize = 1000;

    internal static IEnumerable<T[]> Split<T>(IReadOnlyList<T> values)
    {
        if (values.Count == 0)
        {
            yield return [];
            yield break;
        }

        for (var offset = 0; offset < values.Count; offset += MaximumListSize)
        {
            yield return values.Skip(offset).Take(MaximumListSize).ToArray();
        }
    }
}
