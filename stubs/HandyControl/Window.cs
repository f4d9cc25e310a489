// Stand-in for HandyControl's Window, written for this project: only the members Cyrilia.WhatsApp.Desktop uses.
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shell;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]
[assembly: XmlnsPrefix("https://handyorg.github.io/handycontrol", "hc")]

namespace HandyControl.Controls;

/// <summary>
/// Holds only the members the desktop app sets; HandyControl's own Window has more, such as
/// ShowNonClientArea, so XAML that sets one of those does not build against this stub.
/// </summary>
public class Window : System.Windows.Window
{
    public static readonly DependencyProperty ShowTitleProperty = Register<bool>(nameof(ShowTitle), true);
    public static readonly DependencyProperty ShowIconProperty = Register<bool>(nameof(ShowIcon), true);
    public static readonly DependencyProperty NonClientAreaContentProperty = Register<object?>(nameof(NonClientAreaContent), null);
    public static readonly DependencyProperty NonClientAreaHeightProperty = DependencyProperty.Register(nameof(NonClientAreaHeight), typeof(double), typeof(Window),
        new PropertyMetadata(30d, (d, e) => WindowChrome.GetWindowChrome((Window)d).CaptionHeight = (double)e.NewValue));
    public static readonly DependencyProperty NonClientAreaBackgroundProperty = Register<Brush>(nameof(NonClientAreaBackground), Brushes.White);
    public static readonly DependencyProperty NonClientAreaForegroundProperty = Register<Brush>(nameof(NonClientAreaForeground), Brushes.Black);
    public static readonly DependencyProperty OtherButtonForegroundProperty = Register<Brush>(nameof(OtherButtonForeground), Brushes.Black);
    public static readonly DependencyProperty OtherButtonHoverBackgroundProperty = Register<Brush>(nameof(OtherButtonHoverBackground), Brushes.LightGray);
    public static readonly DependencyProperty OtherButtonHoverForegroundProperty = Register<Brush>(nameof(OtherButtonHoverForeground), Brushes.Black);
    public static readonly DependencyProperty CloseButtonForegroundProperty = Register<Brush>(nameof(CloseButtonForeground), Brushes.Black);
    public static readonly DependencyProperty CloseButtonHoverBackgroundProperty = Register<Brush>(nameof(CloseButtonHoverBackground), Brushes.Red);
    public static readonly DependencyProperty CloseButtonHoverForegroundProperty = Register<Brush>(nameof(CloseButtonHoverForeground), Brushes.White);

    static Window() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(typeof(Window)));

    public Window()
    {
        // The caption bar of the template replaces the system one.
        WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = NonClientAreaHeight, GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });
        CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (_, _) => SystemCommands.MinimizeWindow(this)));
        CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, (_, _) => SystemCommands.MaximizeWindow(this)));
        CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, (_, _) => SystemCommands.RestoreWindow(this)));
        CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => SystemCommands.CloseWindow(this)));
    }

    private static DependencyProperty Register<T>(string name, T value) =>
        DependencyProperty.Register(name, typeof(T), typeof(Window), new PropertyMetadata(value));

    public bool ShowTitle { get => (bool)GetValue(ShowTitleProperty); set => SetValue(ShowTitleProperty, value); }
    public bool ShowIcon { get => (bool)GetValue(ShowIconProperty); set => SetValue(ShowIconProperty, value); }
    public object? NonClientAreaContent { get => GetValue(NonClientAreaContentProperty); set => SetValue(NonClientAreaContentProperty, value); }
    public double NonClientAreaHeight { get => (double)GetValue(NonClientAreaHeightProperty); set => SetValue(NonClientAreaHeightProperty, value); }
    public Brush NonClientAreaBackground { get => (Brush)GetValue(NonClientAreaBackgroundProperty); set => SetValue(NonClientAreaBackgroundProperty, value); }
    public Brush NonClientAreaForeground { get => (Brush)GetValue(NonClientAreaForegroundProperty); set => SetValue(NonClientAreaForegroundProperty, value); }
    public Brush OtherButtonForeground { get => (Brush)GetValue(OtherButtonForegroundProperty); set => SetValue(OtherButtonForegroundProperty, value); }
    public Brush OtherButtonHoverBackground { get => (Brush)GetValue(OtherButtonHoverBackgroundProperty); set => SetValue(OtherButtonHoverBackgroundProperty, value); }
    public Brush OtherButtonHoverForeground { get => (Brush)GetValue(OtherButtonHoverForegroundProperty); set => SetValue(OtherButtonHoverForegroundProperty, value); }
    public Brush CloseButtonForeground { get => (Brush)GetValue(CloseButtonForegroundProperty); set => SetValue(CloseButtonForegroundProperty, value); }
    public Brush CloseButtonHoverBackground { get => (Brush)GetValue(CloseButtonHoverBackgroundProperty); set => SetValue(CloseButtonHoverBackgroundProperty, value); }
    public Brush CloseButtonHoverForeground { get => (Brush)GetValue(CloseButtonHoverForegroundProperty); set => SetValue(CloseButtonHoverForegroundProperty, value); }
}
