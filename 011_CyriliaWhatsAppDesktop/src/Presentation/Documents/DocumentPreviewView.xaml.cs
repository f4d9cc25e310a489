/*
 * Opens the current preview image in a modal window and keeps that window tied to the model: it
 * closes as soon as viewing is no longer allowed or the preview is replaced.
 */
using Cyrilia.WhatsApp.Application.Rendering;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Documents;

public partial class DocumentPreviewView : UserControl,System.Windows.Markup.IComponentConnector
{
    public DocumentPreviewView()
    {
        InitializeComponent();
    }
    private void OnExpand(object sender,RoutedEventArgs args)
    {
        if(DataContext is not DocumentsPresentationModel presentation||!presentation.Model.CanView)return;
        if(presentation.Model.PreviewImage is not {} snapshot)return;
        var window=new DocumentPreviewWindow(snapshot){Owner=Window.GetWindow(this)};
        // Runs on every property change; because the test compares references, any new image
        // object closes the dialog, even one with identical pixels.
        void Changed(object source,PropertyChangedEventArgs changed){if(!presentation.Model.CanView||!ReferenceEquals(snapshot,presentation.Model.PreviewImage))window.Close();}
        presentation.Model.PropertyChanged+=Changed;
        try{window.ShowDialog();}finally
        {
            presentation.Model.PropertyChanged-=Changed;
            // Deferred so that focus returns to the expand button after the dialog has finished
            // closing.
            if(IsVisible&&ExpandPreview.IsEnabled)Dispatcher.BeginInvoke(new Action(()=>ExpandPreview.Focus()));
        }
    }
}
