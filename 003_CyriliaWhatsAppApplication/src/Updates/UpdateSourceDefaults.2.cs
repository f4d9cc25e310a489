/*
 * Builds the default update source address for the running process architecture. It also picks
 * between that default and a configured source.
 */
using System.Runtime.InteropServices;

namespace Cyrilia.WhatsApp.Application.Updates;

public static class UpdateSourceDefaults
{
    public const string BaseUrl = "https://updates.example/cyrilia/wa/";

    public static string SourceUrl => BaseUrl + "modern-net10-" +
        (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64") + "/";

    /// <summary>
    /// A null or blank setting falls back to the default address; any other value is trimmed and
    /// used.
    /// </summary>
    public static string Resolve(string configuredSource) => string.IsNullOrWhiteSpace(configuredSource) ? SourceUrl : configuredSource.Trim();
}
