/*
 * Window built in code that hosts the composer view over a MessagesViewModel and starts composer
 * setup on load. It refuses to close while the model reports it is busy.
 */
using System.Windows;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public sealed class MessageComposerWindow : Window
{
    public MessageComposerWindow(MessagesViewModel model)
    {
        Title = "رسالة جديدة — Cyrilia";
        // Capped at the work area so the window fits on smaller screens.
        Width = Math.Min(980, SystemParameters.WorkArea.Width);
        Height = Math.Min(760, SystemParameters.WorkArea.Height);
        MinWidth = 560;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Content = new MessageComposerView { DataContext = model };

        Loaded += async (_, _) => await model.InitializeComposerAsync();
        Closing += (_, e) =>
        {
            e.Cancel = model.ComposerBusy;
        };
    }
}
