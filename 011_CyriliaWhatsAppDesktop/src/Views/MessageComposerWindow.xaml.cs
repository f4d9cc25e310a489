using System;
using System.Windows;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

/// <summary>
/// Modal window hosting the message composer for the given form model.
/// Closing is blocked while the composer is busy.
/// </summary>
public sealed class MessageComposerWindow : HandyControl.Controls.Window
{
    public MessageComposerWindow(MessagesViewModel model)
    {
        Title = "رسالة جديدة — Cyrilia";
        // The size is clamped to the work area, but MinWidth 560 and MinHeight 400 still take
        // precedence on smaller screens.
        Width = Math.Min(980, SystemParameters.WorkArea.Width);
        Height = Math.Min(760, SystemParameters.WorkArea.Height);
        MinWidth = 560;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new MessageComposerView { DataContext = model };
        // Initialization waits for Loaded, so it runs once the window is shown.
        Loaded += async (_, _) => await model.InitializeComposerAsync();
        Closing += (_, e) => e.Cancel = model.ComposerBusy;
    }
}
