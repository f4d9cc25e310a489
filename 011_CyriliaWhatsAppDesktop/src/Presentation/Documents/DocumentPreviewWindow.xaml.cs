/*
 * A modal viewer that shows one image at full size inside a scroller, sized to fit the screen and
 * closed with a button or Escape.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using HandyControl.Controls;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Documents;

public partial class DocumentPreviewWindow : HandyControl.Controls.Window,System.Windows.Markup.IComponentConnector
{
    public DocumentPreviewWindow(ImageSource image)
    {
        InitializeComponent();FullImage.Source=image;
        // Starts at 1000×820 but never grows larger than the work area.
        Width=Math.Min(1000,SystemParameters.WorkArea.Width);
        Height=Math.Min(820,SystemParameters.WorkArea.Height);
        ReplacementWindowSizing.Configure(this,520,400);

        // On load it scrolls to the far right edge and focuses the scroller, so key presses reach
        // it at once.
        Loaded+=(_,_)=>{ImageScroll.ScrollToHorizontalOffset(ImageScroll.ScrollableWidth);ImageScroll.Focus();};
    }
    private void OnClose(object sender,RoutedEventArgs args)=>Close();
    private void OnKeyDown(object sender,KeyEventArgs args){if(args.Key==Key.Escape){Close();args.Handled=true;}}
}
