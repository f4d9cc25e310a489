/*
 * Maps daily entry source variants to fixed source code strings.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public static class DailyEntrySourceVariantExtensions
{
    /// <summary>
    /// Values other than the two named members, such as a cast integer, throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string SourceCode(this DailyEntrySourceVariant variant) => variant switch
    {
        DailyEntrySourceVariant.StandardAccount => "DailyEntries",
        DailyEntrySourceVariant.DetailedAccount => "DailyEntriesDetailed",
        _ => throw new ArgumentOutOfRangeException(nameof(variant)),
    };
}
