using System;
using System.ComponentModel;
using System.Windows;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Services;

/// <summary>
/// Keeps the window open while the Worker view model is busy (a service start, stop or restart is
/// not cut off by closing the console).
/// </summary>
public sealed class WorkerServiceCloseGuard : IDisposable
{
    private readonly Window _window;
    private readonly WorkerMonitoringViewModel _worker;

    public WorkerServiceCloseGuard(Window window, WorkerMonitoringViewModel worker)
    {
        _window = window;
        _worker = worker;
        _window.Closing += OnClosing;
    }

    private void OnClosing(object? sender, CancelEventArgs args)
    {
        if (_worker.IsBusy) args.Cancel = true;
    }

    public void Dispose() => _window.Closing -= OnClosing;
}
