/*
 * Hosts the compose presentation model in a HandyControl window sized to the work area, with the
 * model set as the view's DataContext. Composer initialization starts once the window has loaded,
 * and the model is disposed when the window closes. Every close attempt, whether from Escape, the
 * view's close button or outbox navigation, is refused while the composer is busy.
 */
#nullable enable
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using HandyWindow = HandyControl.Controls.Window;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Composition
{
    public sealed class MessageComposeWindow : HandyWindow
    {
        public MessageComposePresentationModel Presentation { get; }
        public MessageComposeWindow(MessagesViewModel source, ICommand? navigation = null)
        {
            Presentation = new(source, navigation);
            Title = ComposeText.WindowTitle;
            // The size is clamped to the work area so the window fits smaller screens, while the
            // minimum stays at 960 by 560.
            Width = Math.Min(1_260, SystemParameters.WorkArea.Width);
            Height = Math.Min(820, SystemParameters.WorkArea.Height);
            MinWidth = 960; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(FontFamilyProperty, "CyriliaFontFamily");
            SetResourceReference(BackgroundProperty, "ReplacementGroundBrush");
            Content = new MessageComposeView { DataContext = Presentation };
            Presentation.CloseRequested += (_, _) => Close();
            Loaded += async (_, _) => await source.InitializeComposerAsync();
            Closing += OnClosing;
            Closed += (_, _) => Presentation.Dispose();
            KeyDown += (_, args) =>
            {
                if (args.Key == Key.Escape && !source.ComposerBusy) { args.Handled = true; Close(); }
            };
        }

        /// <summary>
        /// Because this cancels Close while a send is in progress, CloseRequested and the view's
        /// close button also have no effect until the composer finishes.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs args)
            => args.Cancel = Presentation.Source.ComposerBusy;
    }
}
