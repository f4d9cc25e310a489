/*
 * Unpacks an offline update zip into a new folder under the program's offline bundles directory
 * and returns the folder that holds its Velopack release feed. Extraction is bounded by entry
 * count, by the total declared size and by a check that each entry resolves inside the new folder.
 * After extraction the folder must contain exactly one releases.*.json feed, with at least one
 * full package beside it. Any failure deletes the partly extracted folder before the exception
 * propagates. The work runs synchronously and is returned as a completed task.
 */
using System.IO.Compression;
namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;
public sealed class OfflineUpdateBundleImporter
{
    private readonly CyriliaProgramPaths _paths;
    /// <summary>
    /// MaxExpandedBytes is 4 × 1024 × 1024 × 1024 = 4,294,967,296 bytes, and it is compared against
    /// the running sum of declared entry lengths.
    /// </summary>
    private const int MaxEntries = 256; private const long MaxExpandedBytes = 4L*1024*1024*1024;
    public OfflineUpdateBundleImporter(CyriliaProgramPaths paths) { _paths=paths; }
    public Task<string> ImportAsync(string bundlePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(bundlePath)) throw new ArgumentException("Offline update bundle path is required.", nameof(bundlePath));
        var source=Path.GetFullPath(bundlePath);
        if (!File.Exists(source)) throw new FileNotFoundException("Offline update bundle was not found.", source);
        if (!Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Offline update bundle must be a .zip file.");
        // The folder name is a 14-digit UTC timestamp, a hyphen and a 32-hex-digit GUID, so two
        // imports in the same second still get separate folders.
        var root=Path.Combine(_paths.OfflineBundlesDirectory, DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        // The trailing separator stops sibling folders from passing the prefix test. With root
        // C:\b\x, the entry ../x2/f resolves to C:\b\x2\f, which starts with C:\b\x but not with
        // C:\b\x\.
        var normalizedRoot=root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        try
        {
            using var archive=ZipFile.OpenRead(source);
            if (archive.Entries.Count==0||archive.Entries.Count>MaxEntries) throw new InvalidOperationException("Offline update bundle has an invalid number of files.");
            long expanded=0;
            foreach(var entry in archive.Entries)
            {
                // The checked keyword turns an overflow of the running sum into an
                // OverflowException instead of letting the total wrap to a negative value.
                cancellationToken.ThrowIfCancellationRequested(); expanded=checked(expanded+entry.Length);
                if (expanded>MaxExpandedBytes) throw new InvalidOperationException("Offline update bundle is larger than the allowed expanded size.");
                var target=Path.GetFullPath(Path.Combine(root, entry.FullName)); if(!target.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Offline update bundle contains an unsafe path.");
                // An entry with an empty Name is a directory entry. FileMode.CreateNew throws if a
                // file already exists at the target, so two entries that map to the same path fail
                // the import rather than overwrite each other.
                if(string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target); else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); using var input=entry.Open(); using var output=new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None); input.CopyTo(output); }
            }
            var feeds=Directory.GetFiles(root,"releases.*.json",SearchOption.AllDirectories); if(feeds.Length!=1) throw new InvalidOperationException("Offline bundle must contain exactly one Velopack release feed.");
            // The full package must sit in the same folder as the feed, because subfolders of it
            // are not searched.
            var feedDirectory=Path.GetDirectoryName(feeds[0])!; if(Directory.GetFiles(feedDirectory,"*-full.nupkg",SearchOption.TopDirectoryOnly).Length==0) throw new InvalidOperationException("Offline bundle does not contain a full Velopack package.");
            return Task.FromResult(feedDirectory);
        }
        catch { try { Directory.Delete(root,true); } catch(Exception error) when(error is IOException or UnauthorizedAccessException){} throw; }
    }
}
