/*
 * Declares the bindable inputs of a reusable status panel: busy and empty flags, an error message,
 * a retry command, and a command with a label for an empty-state action. This code only stores
 * these values and makes no decision about how they are displayed.
 */
using System.Windows;
using System.Windows.Controls;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Controls;
public partial class UiStatePanel : UserControl
{
    /// <summary>
    /// Both boolean flags default to false when nothing sets or binds them.
    /// </summary>
    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool),
        typeof(UiStatePanel), new PropertyMetadata(false));
    public static readonly DependencyProperty IsEmptyProperty = DependencyProperty.Register(nameof(IsEmpty), typeof(bool),
        typeof(UiStatePanel), new PropertyMetadata(false));
    /// <summary>
    /// The string and command properties register no metadata, so they default to null.
    /// </summary>
    public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register(nameof(ErrorMessage), typeof(string),
        typeof(UiStatePanel));
    public static readonly DependencyProperty RetryCommandProperty = DependencyProperty.Register(nameof(RetryCommand), typeof(System.Windows.Input.ICommand),
        typeof(UiStatePanel));
    public static readonly DependencyProperty EmptyActionCommandProperty = DependencyProperty.Register(nameof(EmptyActionCommand), typeof(System.Windows.Input.ICommand),
        typeof(UiStatePanel));
    public static readonly DependencyProperty EmptyActionLabelProperty = DependencyProperty.Register(nameof(EmptyActionLabel), typeof(string),
        typeof(UiStatePanel));

    public UiStatePanel()
    {
        InitializeComponent();
    }
    /// <summary>
    /// These wrappers only forward to GetValue and SetValue. XAML bindings set the dependency
    /// property directly and skip the wrappers, so logic added here would not run for bound values.
    /// </summary>
    public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
    public bool IsEmpty { get => (bool)GetValue(IsEmptyProperty); set => SetValue(IsEmptyProperty, value); }
    public string? ErrorMessage { get => (string?)GetValue(ErrorMessageProperty); set => SetValue(ErrorMessageProperty, value); }
    public System.Windows.Input.ICommand? RetryCommand { get => (System.Windows.Input.ICommand?)GetValue(RetryCommandProperty); set => SetValue(RetryCommandProperty, value); }
    public System.Windows.Input.ICommand? EmptyActionCommand { get => (System.Windows.Input.ICommand?)GetValue(EmptyActionCommandProperty); set => SetValue(EmptyActionCommandProperty, value); }
    public string? EmptyActionLabel { get => (string?)GetValue(EmptyActionLabelProperty); set => SetValue(EmptyActionLabelProperty, value); }
}
