/*
 * Checks and unpacks offline update zips into the OfflineBundles folder given by
 * CyriliaProgramPaths. The archive's entry count and running expanded size are checked, and each
 * entry's resolved path must stay inside a fresh per-import folder before it is written. The
 * extracted tree must then hold exactly one releases.*.json feed with a full package beside it.
 * Any failure, including cancellation, removes the partly extracted folder before the exception
 * propagates.
 */
using System.IO.Compression;

namespace Cyrilia.WhatsApp.Infrastructure.Windows;

/// <summary>
/// Extracts an offline update bundle into machine update storage and returns
/// the directory holding its Velopack release feed.
/// </summary>
public sealed class OfflineUpdateBundleImporter
{
    private const int MaxEntries = 256;
    /// <summary>
    /// The 4 GiB limit is compared against the running sum of each entry's declared uncompressed
    /// Length.
    /// </summary>
    private const long MaxExpandedBytes = 4L * 1024 * 1024 * 1024;
    private readonly CyriliaProgramPaths _paths;

    public OfflineUpdateBundleImporter(CyriliaProgramPaths paths) => _paths = paths;

    /// <summary>
    /// The work runs synchronously and returns a completed task. The token is checked only between
    /// entries, not during a single file copy.
    /// </summary>
    public Task<string> ImportAsync(string bundlePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(bundlePath))
            throw new ArgumentException("Offline update bundle path is required.", nameof(bundlePath));
        var source = Path.GetFullPath(bundlePath);
        if (!File.Exists(source)) throw new FileNotFoundException("Offline update bundle was not found.", source);
        if (!Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Offline update bundle must be a .zip file.");

        // The folder name is a yyyyMMddHHmmss UTC timestamp, a dash and a 32-digit hex GUID, so
        // separate imports do not collide.
        var destination = Path.Combine(_paths.OfflineBundlesDirectory,
            DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(destination);
        // The trailing separator makes the containment test below reject a sibling folder whose
        // name merely starts with the destination's name.
        var destinationPrefix = destination.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        try
        {
            using var archive = ZipFile.OpenRead(source);
            if (archive.Entries.Count == 0 || archive.Entries.Count > MaxEntries)
                throw new InvalidOperationException("Offline update bundle has an invalid number of files.");
            long expanded = 0;
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The checked addition turns an overflow into OverflowException, which still
                // reaches the cleanup below.
                expanded = checked(expanded + entry.Length);
                if (expanded > MaxExpandedBytes) throw new InvalidOperationException("Offline update bundle is larger than the allowed expanded size.");
                // An entry such as "../x" resolves outside the destination and fails the prefix
                // test. An entry resolving to the destination itself also fails, because it lacks
                // the trailing separator.
                var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                if (!target.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Offline update bundle contains an unsafe path.");
                // An empty Name means the entry's path ends in a separator, which marks a
                // directory entry.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var input = entry.Open();
                // CreateNew throws if the file already exists, so an archive listing the same path
                // twice fails instead of overwriting.
                using var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                input.CopyTo(stream);
            }
            // The search covers all subfolders, so zero feeds or two feeds anywhere in the tree
            // both throw.
            var feeds = Directory.GetFiles(destination, "releases.*.json", SearchOption.AllDirectories);
            if (feeds.Length != 1)
                throw new InvalidOperationException("Offline bundle must contain exactly one Velopack release feed.");
            var releaseDirectory = Path.GetDirectoryName(feeds[0])!;
            // The full package must sit in the same folder as the feed; packages in its subfolders
            // are not counted.
            if (Directory.GetFiles(releaseDirectory, "*-full.nupkg", SearchOption.TopDirectoryOnly).Length == 0)
                throw new InvalidOperationException("Offline bundle does not contain a full Velopack package.");
            return Task.FromResult(releaseDirectory);
        }
        catch
        {
            // The whole extraction folder is removed on any error, then the original exception is
            // rethrown.
            try { Directory.Delete(destination, recursive: true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { /* Best effort. */ }
            throw;
        }
    }
}
