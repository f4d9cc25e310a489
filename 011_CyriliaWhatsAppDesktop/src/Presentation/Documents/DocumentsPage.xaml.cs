/*
 * Hosts the documents screen: it wraps the DocumentsViewModel from DataContext in a
 * DocumentsPresentationModel, attaches it once the page is loaded, and routes list selection and
 * keyboard shortcuts to its commands. While a discard prompt is pending, the page keeps focus on
 * the prompt and blocks most keys. When the prompt closes, focus goes back to the definition
 * editor or to the list.
 */
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Documents;

public partial class DocumentsPage : UserControl,System.Windows.Markup.IComponentConnector
{
    public static readonly DependencyProperty PresentationProperty=DependencyProperty.Register(nameof(Presentation),typeof(DocumentsPresentationModel),typeof(DocumentsPage));
    public static readonly DependencyProperty NavigateTemplatesCommandProperty=DependencyProperty.Register(nameof(NavigateTemplatesCommand),typeof(ICommand),typeof(DocumentsPage));

    public DocumentsPresentationModel? Presentation{get=>(DocumentsPresentationModel?)GetValue(PresentationProperty);private set=>SetValue(PresentationProperty,value);}
    public ICommand? NavigateTemplatesCommand{get=>(ICommand?)GetValue(NavigateTemplatesCommandProperty);set=>SetValue(NavigateTemplatesCommandProperty,value);}

    public DocumentsPage()
    {
        InitializeComponent();
        // Disposes the previous wrapper first; it attaches here only when the page is already
        // loaded, since OnLoaded covers the other case.
        DataContextChanged+=async (_,_)=>{Presentation?.Dispose();Presentation=DataContext is DocumentsViewModel model?new DocumentsPresentationModel(model):null;if(IsLoaded&&Presentation is {} attached)await attached.AttachAsync();};
        Loaded+=OnLoaded;
        Unloaded+=(_,_)=>Presentation?.Dispose();
    }
    private async void OnLoaded(object sender,RoutedEventArgs args){if(Presentation is {} model)await model.AttachAsync();}
    private async void OnSelected(object sender,SelectionChangedEventArgs args)
    {
        if(Presentation is not {} presentation||DocumentsList.SelectedItem is not DocumentTemplateCatalogItem item)return;
        // Also stops re-entry when the SetCurrentValue below raises SelectionChanged for the item
        // the model already holds.
        if(ReferenceEquals(item,presentation.Model.Selected))return;
        // Resets the list to the model's selection after opening, so the list shows what the model
        // actually selected rather than just the clicked row.
        await presentation.OpenAsync(item);DocumentsList.SetCurrentValue(Selector.SelectedItemProperty,presentation.Model.Selected);
    }
    private void OnDiscardVisible(object sender,DependencyPropertyChangedEventArgs args)
    {
        if(args.NewValue is true){Dispatcher.BeginInvoke(new Action(()=>KeepDraft.Focus()));return;}
        // Input priority defers the focus change until after the prompt has been hidden.
        if(IsVisible)Dispatcher.BeginInvoke(DispatcherPriority.Input,new Action(()=>
        {if(Presentation?.HasEditor==true)Keyboard.Focus((TextBox)DocumentEditor.FindName("DefinitionInput")!);else Keyboard.Focus(DocumentsList);}));
    }
    private void OnKeyDown(object sender,KeyEventArgs args)
    {
        if(Presentation is not {} model)return;
        if(model.PendingDiscard)
        {
            if(args.Key==Key.Escape)model.KeepCommand.Execute(null);
            // Escape keeps the draft. Every other key except Tab, Space and Return is swallowed,
            // which leaves only moving between the prompt's buttons and pressing them.
            if(args.Key is not (Key.Tab or Key.Space or Key.Return))args.Handled=true;
            return;
        }
        if(args.Key==Key.Escape&&model.CloseCommand.CanExecute(null)){model.CloseCommand.Execute(null);args.Handled=true;}
        // Ctrl+S is consumed even when saving is not allowed; because of HasFlag, Ctrl+Shift+S
        // matches too.
        if(args.Key==Key.S&&Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if(model.SaveCommand.CanExecute(null))model.SaveCommand.Execute(null);
            args.Handled=true;
        }
        // Ctrl+N is swallowed only while an editor is open, and it runs nothing.
        if(args.Key==Key.N&&Keyboard.Modifiers.HasFlag(ModifierKeys.Control)&&model.HasEditor)
            args.Handled=true;
    }
}
