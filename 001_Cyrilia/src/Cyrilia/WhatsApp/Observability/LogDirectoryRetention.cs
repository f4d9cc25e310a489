/*
 * Prunes a log directory in three passes, each on a fresh listing: files of any extension older
 * than RetainedDays, then .clef files beyond the newest RetainedFileCountLimit, then the oldest
 * files until the total fits TotalSizeLimitMb. Errors while listing, measuring or deleting are
 * caught per file, so one locked or vanished file does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyrilia.WhatsApp.Observability
{
    internal static class LogDirectoryRetention
    {
        public static void Apply(string logDirectory, CyriliaLoggingOptions options, DateTime utcNow)
        {
            if (!Directory.Exists(logDirectory)) return;

            IReadOnlyList<FileInfo> files = ReadFiles(logDirectory);
            // With RetainedDays 14, anything last written more than 14 days before utcNow is
            // deleted, whatever its extension.
            DateTime cutoff = utcNow.AddDays(-options.RetainedDays);
            foreach (FileInfo file in files.Where(file => file.LastWriteTimeUtc < cutoff))
                TryDelete(file.FullName);

            // The count pass keeps the newest files by last-write time and deletes the rest; other
            // extensions are not counted.
            foreach (FileInfo file in ReadFiles(logDirectory)
                .Where(file => file.Extension.Equals(".clef", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Skip(options.RetainedFileCountLimit)
                .ToArray())
            {
                TryDelete(file.FullName);
            }

            long totalLimitBytes = options.TotalSizeLimitMb * 1024L * 1024L;
            List<FileInfo> remaining = ReadFiles(logDirectory).OrderBy(file => file.LastWriteTimeUtc).ToList();
            long totalBytes = remaining.Sum(file => SafeLength(file));
            // Deletes oldest first and stops one short of the end, so the newest file survives
            // even when it alone exceeds the limit.
            for (int index = 0; index < remaining.Count - 1 && totalBytes > totalLimitBytes; index++)
            {
                FileInfo file = remaining[index];
                long length = SafeLength(file);
                // A failed delete keeps its bytes in the total, so the loop moves on to the
                // next-oldest file.
                if (TryDelete(file.FullName)) totalBytes -= length;
            }
        }

        private static IReadOnlyList<FileInfo> ReadFiles(string directory)
        {
            try
            {
                // Only the top level is listed; files removed between listing and use are dropped
                // by the Exists check.
                return Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
                    .Select(path => new FileInfo(path))
                    .Where(file => file.Exists)
                    .ToArray();
            }
            catch (IOException) { return Array.Empty<FileInfo>(); }
            catch (UnauthorizedAccessException) { return Array.Empty<FileInfo>(); }
        }

        /// <summary>
        /// An unreadable length counts as zero toward the total size.
        /// </summary>
        private static long SafeLength(FileInfo file)
        {
            try { return file.Length; }
            catch (IOException) { return 0; }
            catch (UnauthorizedAccessException) { return 0; }
        }

        private static bool TryDelete(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
