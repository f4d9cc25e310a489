// Stand-in for HandyControl's ControlCommands, written for this project: the commands Cyrilia.WhatsApp.Desktop compares against.
using System.Windows.Input;

namespace HandyControl.Interactivity;

public static class ControlCommands
{
    public static RoutedCommand Yes { get; } = new(nameof(Yes), typeof(ControlCommands));
    public static RoutedCommand No { get; } = new(nameof(No), typeof(ControlCommands));
    public static RoutedCommand Confirm { get; } = new(nameof(Confirm), typeof(ControlCommands));
    public static RoutedCommand Cancel { get; } = new(nameof(Cancel), typeof(ControlCommands));
}
