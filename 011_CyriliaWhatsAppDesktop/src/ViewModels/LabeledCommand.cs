using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// A command together with the button text a page shows for it.
/// </summary>
public sealed class LabeledCommand(string label, ICommand command) : ICommand
{
    public string Label { get; } = label;
    public bool CanExecute(object? parameter) => command.CanExecute(parameter);
    public void Execute(object? parameter) => command.Execute(parameter);
    public event EventHandler? CanExecuteChanged { add => command.CanExecuteChanged += value; remove => command.CanExecuteChanged -= value; }
}
