/*
 * Caps a window's minimum and current size at the primary display's work area. For example,
 * minimumWidth 1120 on a 1024-wide work area gives MinWidth 1024. The check runs at once, again on
 * Loaded, and after a DPI change, deferred to Loaded priority. Width and Height are clamped only
 * while the window is in the Normal state.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Shell;

/// <summary>
/// Keeps legacy windows within the current display work area.
/// </summary>
public static class ReplacementWindowSizing
{
    public static void Configure(Window window, double minimumWidth = 1120, double minimumHeight = 700)
    {
        void ConstrainMinimum()
        {
            var work = SystemParameters.WorkArea;
            window.MinWidth = Math.Min(minimumWidth, work.Width);
            window.MinHeight = Math.Min(minimumHeight, work.Height);
            if (window.WindowState == WindowState.Normal)
            {
                window.Width = Math.Min(window.Width, work.Width);
                window.Height = Math.Min(window.Height, work.Height);
            }
        }

        ConstrainMinimum();
        window.Loaded += (_, _) => ConstrainMinimum();
        window.DpiChanged += (_, _) => window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ConstrainMinimum));
    }
}
