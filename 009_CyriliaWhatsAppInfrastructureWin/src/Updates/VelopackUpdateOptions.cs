/*
 * Builds update-check options from environment variables, using fixed defaults when a variable is
 * missing, unparseable or out of range.
 */
namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

/// <summary>
/// Options for update checks. FromEnvironment fills them from CYRILIA_UPDATE_* variables; the
/// parameter defaults apply only when the record is built directly.
/// </summary>
public sealed record VelopackUpdateOptions(
    bool Enabled,
    string SourceUrl,
    bool CheckOnStartup,
    bool AutoDownload,
    int CheckTimeoutSeconds = 30,
    int RetryCount = 3)
{
    public static VelopackUpdateOptions FromEnvironment()
    {
        var source = Application.Updates.UpdateSourceDefaults.Resolve(Environment.GetEnvironmentVariable("CYRILIA_UPDATE_URL"));
        // Updates are enabled only when the enabled flag holds and the resolved source is
        // non-blank.
        return new(
            ReadBool("CYRILIA_UPDATE_ENABLED", true) && !string.IsNullOrWhiteSpace(source),
            source,
            ReadBool("CYRILIA_UPDATE_CHECK_ON_STARTUP", true),
            ReadBool("CYRILIA_UPDATE_AUTO_DOWNLOAD", false),
            ReadInt("CYRILIA_UPDATE_CHECK_TIMEOUT_SECONDS", 30, 10, 300),
            ReadInt("CYRILIA_UPDATE_RETRY_COUNT", 3, 1, 5));
    }

    private static bool ReadBool(string name, bool fallback)
    {
        var raw = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        // Text that bool.TryParse rejects counts as true only for YES, 1 or ON, ignoring case;
        // other text such as "2" gives false, not the fallback.
        return bool.TryParse(raw, out var parsed) ? parsed : raw.Equals("YES", StringComparison.OrdinalIgnoreCase) || raw.Equals("1", StringComparison.OrdinalIgnoreCase) || raw.Equals("ON", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bounds are inclusive and values are not clamped: a timeout of 5 with range 10..300 returns
    /// the fallback 30.
    /// </summary>
    private static int ReadInt(string name, int fallback, int minimum, int maximum) => int.TryParse(Environment.GetEnvironmentVariable(name), out var parsed) && parsed >= minimum && parsed <= maximum ? parsed : fallback;
}
