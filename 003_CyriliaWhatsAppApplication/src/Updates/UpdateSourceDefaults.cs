/*
 * Chooses the update source location, where a configured value wins and otherwise the channel
 * follows the process architecture.
 */
namespace Cyrilia.WhatsApp.Application.Updates;

using System;
using System.Runtime.InteropServices;

public static class UpdateSourceDefaults
{
    /// <summary>المجلّد الجذر للقنوات.</summary>
    public const string BaseUrl = "https://updates.example/app/wa/";

    /// <summary>القناة الافتراضية حسب المعمارية.</summary>
    public static string SourceUrl
    {
        get
        {
            // Only Arm64 selects the arm64 channel. Every other architecture falls back to x64.
            var platform = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? "win-arm64"
                : "win-x64";
            return $"{BaseUrl}modern-net10-{platform}/";
        }
    }

    /// <summary>
    /// A value of "  x " returns "x", while null, empty or whitespace input returns SourceUrl.
    /// </summary>
    public static string Resolve(string configuredSource)
    {
        if (!string.IsNullOrWhiteSpace(configuredSource))
        {
            return configuredSource.Trim();
        }

        return SourceUrl;
    }
}
