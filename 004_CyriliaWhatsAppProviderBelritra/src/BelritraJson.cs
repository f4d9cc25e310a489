/*
 * Shared System.Text.Json settings: camelCase names when writing, and case-insensitive name
 * matching when reading.
 */
using System.Text.Json;

namespace Cyrilia.WhatsApp.Provider.Belritra;

internal static class BelritraJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
