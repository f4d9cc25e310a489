/*
 * Sends Serilog's internal diagnostic messages to serilog-selflog.txt inside the given directory,
 * and Start creates that directory. Constructing the object enables SelfLog, and Dispose disables
 * it. After disposal, writes are ignored. Writes are serialized by a lock, and I/O or access
 * failures are swallowed.
 */
using System;
using System.IO;
using Serilog.Debugging;

namespace Cyrilia.WhatsApp.Observability;

internal sealed partial class SelfLogFallback : IDisposable
{
    private const long MaximumBytes = 1024 * 1024;
    private readonly string _path;
    private readonly object _gate = new object();
    private bool _disposed;

    private SelfLogFallback(string path)
    {
        _path = path;
        // SelfLog holds one process-wide handler, so a later instance replaces this one.
        SelfLog.Enable(Write);
    }

    public static SelfLogFallback Start(string logDirectory)
    {
        Directory.CreateDirectory(logDirectory);
        return new SelfLogFallback(Path.Combine(logDirectory, "serilog-selflog.txt"));
    }

    public void WriteDirect(string message)
    {
        Write(message);
    }

    private void Write(string message)
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            try
            {
                // The file is capped at MaximumBytes; later lines are dropped rather than rolled.
                var file = new FileInfo(_path);
                // The size is checked before appending, so the last line written can push the file
                // slightly past the cap.
                if (file.Exists && file.Length >= MaximumBytes)
                    return;
                File.AppendAllText(_path, DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Self-log failures have nowhere else to go.
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        SelfLog.Disable();
    }
}
