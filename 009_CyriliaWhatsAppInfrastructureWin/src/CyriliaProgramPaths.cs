/*
 * Works out where the program keeps its writable data and which Velopack install context it runs
 * in, and returns both as one immutable record. Resolve first takes a data root from the explicit
 * argument or the CYRILIA_DATA_ROOT variable through ReadDataRoot. It then asks the Velopack
 * locator whether the program is installed and picks a default root if none was given. Finally it
 * checks the root with ValidateDataRoot and IsSameOrChild and creates the fixed subfolder tree
 * beneath it.
 */
using Velopack.Locators;

namespace Cyrilia.WhatsApp.Infrastructure.Windows;

/// <summary>
/// When built by Resolve, the six data subfolders already exist on disk, but PackagesDirectory is
/// only computed and never created. Channel is "development" outside a Velopack context and
/// "stable" when the locator reports a blank channel.
/// </summary>
public sealed record CyriliaProgramPaths(
    string RootDirectory,
    string LogsDirectory,
    string ConfigDirectory,
    string LicenseDirectory,
    string BackupsDirectory,
    string UpdateStateDirectory,
    string OfflineBundlesDirectory,
    string PackagesDirectory,
    bool IsVelopackInstalled,
    string? PackageId,
    string Channel,
    string RuntimeLane)
{
    public const string DataRootEnvironmentVariable = "CYRILIA_DATA_ROOT";

    public static CyriliaProgramPaths Resolve(string? explicitDataRoot = null, bool requireExplicitDataRoot = false)
    {
        // This is the executable's folder with any trailing separator removed, so
        // "C:\Apps\Cyrilia\" becomes "C:\Apps\Cyrilia". It is the portable default data root, and
        // an installed data root must stay out of it.
        var current = Path.GetFullPath(AppContext.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The data root is read before the locator so that a missing required --data-root or a
        // relative path fails at once. Null here means no root was configured.
        var configuredDataRoot = ReadDataRoot(explicitDataRoot, requireExplicitDataRoot);
        // This is the default for portable runs; it is replaced when the locator reports a
        // non-blank PackagesDir.
        var packagesDirectory = Path.Combine(current, "packages");
        var installed = false;
        string? installedProgramRoot = null;
        string? packageId = null;
        var channel = "development";
        try
        {
            // Only a locator with a non-blank RootAppDir changes the defaults. Counting as
            // installed also needs a current installed version, so without one the ProgramData
            // default is not used.
            if (VelopackLocator.IsCurrentSet)
            {
                var locator = VelopackLocator.Current;
                if (!string.IsNullOrWhiteSpace(locator.RootAppDir))
                {
                    installedProgramRoot = Path.GetFullPath(locator.RootAppDir);
                    if (!string.IsNullOrWhiteSpace(locator.PackagesDir))
                        packagesDirectory = Path.GetFullPath(locator.PackagesDir);
                    installed = locator.CurrentlyInstalledVersion is not null;
                    packageId = string.IsNullOrWhiteSpace(locator.AppId) ? null : locator.AppId;
                    var configuredChannel = locator.Channel;
                    channel = string.IsNullOrWhiteSpace(configuredChannel) ? "stable" : configuredChannel;
                }
            }
        }
        catch { /* Unpackaged/test execution intentionally remains portable. */ }

        // A data root supplied by launch context is authoritative.  Otherwise
        // installed builds default to ProgramData and portable runs keep their
        // data beside the program.
        if (string.IsNullOrWhiteSpace(configuredDataRoot))
            configuredDataRoot = installed
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cyrilia", "WhatsApp")
                : current;
        // The chosen root is normalized once, so validation and every subfolder below use the same
        // absolute form.
        var root = Path.GetFullPath(configuredDataRoot);
        ValidateDataRoot(root, current, installedProgramRoot, installed);
        var logs = Path.Combine(root, "Logs");
        var config = Path.Combine(root, "Config");
        var license = Path.Combine(root, "License");
        var backups = Path.Combine(root, "Backups");
        var updates = Path.Combine(root, "UpdateState");
        // Offline bundles nest inside UpdateState, so the importer's extraction folders sit under
        // the update state root.
        var bundles = Path.Combine(updates, "OfflineBundles");
        // CreateDirectory does nothing for folders that already exist, so Resolve can run on every
        // start. It also creates missing parents, including the root itself.
        Directory.CreateDirectory(logs);
        Directory.CreateDirectory(config);
        Directory.CreateDirectory(license);
        Directory.CreateDirectory(backups);
        Directory.CreateDirectory(updates);
        Directory.CreateDirectory(bundles);
        return new CyriliaProgramPaths(root, logs, config, license, backups, updates, bundles,
            packagesDirectory, installed, packageId, channel, RuntimeLaneValue);
    }

    private static string? ReadDataRoot(string? explicitDataRoot, bool requireExplicitDataRoot)
    {
        var value = explicitDataRoot?.Trim();
        if (string.IsNullOrWhiteSpace(value))
            value = Environment.GetEnvironmentVariable(DataRootEnvironmentVariable)?.Trim();
        // Only the explicit argument satisfies this requirement. A CYRILIA_DATA_ROOT value read
        // above does not, so service startup fails without --data-root even when the variable is
        // set.
        if (requireExplicitDataRoot && string.IsNullOrWhiteSpace(explicitDataRoot))
            throw new InvalidOperationException("Windows Service startup requires an explicit --data-root argument.");
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Relative paths would make the visible database location depend on
        // process working directory.
        if (!Path.IsPathRooted(value)) throw new InvalidOperationException("CYRILIA_DATA_ROOT and --data-root must be an absolute path.");
        return Path.GetFullPath(value);
    }

    private static void ValidateDataRoot(string dataRoot, string baseDirectory, string? installedProgramRoot, bool installed)
    {
        // This rejects a root that is a whole drive: for "D:\" both sides trim to "D:" and match.
        var pathRoot = Path.GetPathRoot(dataRoot);
        if (string.Equals(dataRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                pathRoot?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The data root cannot be a filesystem root.");
        // Any path that begins with two backslashes is refused, which covers network shares.
        if (dataRoot.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidOperationException("The data root must be a local path, not a UNC path.");
        // Entries that come back blank, such as an unset WINDIR, are skipped instead of being
        // compared.
        foreach (var immutable in new[] { Environment.GetEnvironmentVariable("WINDIR"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            if (!string.IsNullOrWhiteSpace(immutable) && IsSameOrChild(dataRoot, immutable))
                throw new InvalidOperationException("The data root cannot be inside Windows or Program Files.");
        // Portable runs may keep data beside the program, which is their default, so the remaining
        // check applies only to installed builds.
        if (!installed) return;
        if (IsSameOrChild(dataRoot, baseDirectory) || (!string.IsNullOrWhiteSpace(installedProgramRoot) && IsSameOrChild(dataRoot, installedProgramRoot)))
            throw new InvalidOperationException("The installed data root must be outside the versioned application directory.");
    }

    private static bool IsSameOrChild(string candidate, string parent)
    {
        var normalizedCandidate = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedParent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Appending the separator stops sibling prefixes from matching: "C:\App2" is not treated
        // as a child of "C:\App", while "C:\App\Data" is. Comparison ignores case.
        return normalizedCandidate.Equals(normalizedParent, StringComparison.OrdinalIgnoreCase)
               || normalizedCandidate.StartsWith(normalizedParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string RuntimeLaneValue => "modern-net10";
}
