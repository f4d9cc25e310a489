/*
 * Immutable record of one dotenv load attempt: the resolved path and how many entries were
 * imported.
 */
namespace Cyrilia.WhatsApp.Configuration;

public sealed class DotEnvLoadResult
{
    public DotEnvLoadResult(string path, bool loaded, int importedCount, int skippedCount)
    {
        Path = path;
        Loaded = loaded;
        ImportedCount = importedCount;
        SkippedCount = skippedCount;
    }

    public string Path { get; }
    public bool Loaded { get; }
    public int ImportedCount { get; }
    /// <summary>
    /// Entries left alone because the process already had that variable.
    /// </summary>
    public int SkippedCount { get; }

    internal static DotEnvLoadResult NotLoaded(string path) => new(path, false, 0, 0);
}
