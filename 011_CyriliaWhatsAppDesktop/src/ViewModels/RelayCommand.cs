/*
 * Implements ICommand around a delegate with an optional predicate and an optional authorization
 * check. When a policy and an operation are both given, CanExecute and Execute ask the policy each
 * time. A denial is passed to the callback instead of running the command, and the command
 * subscribes to the policy's Changed event to raise CanExecuteChanged.
 */
using System.Windows.Input;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;
    private readonly IOperationalAuthorizationPolicy? _authorization;
    private readonly OperationalOperation? _operation;
    private readonly Action<OperationalAuthorizationDecision>? _onDenied;
    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null, IOperationalAuthorizationPolicy? authorization = null, OperationalOperation? operation = null, Action<OperationalAuthorizationDecision>? onDenied = null)
    {
        _execute = execute; _canExecute = canExecute; _authorization = authorization; _operation = operation; _onDenied = onDenied;
        if (_authorization is not null) _authorization.Changed += OnAuthorizationChanged;
    }
    /// <summary>
    /// Both the predicate and authorization must pass; without a predicate only authorization
    /// counts.
    /// </summary>
    public bool CanExecute(object? parameter) => (_canExecute?.Invoke(parameter) ?? true) && AuthorizationDecision().Allowed;
    public void Execute(object? parameter)
    {
        var decision = AuthorizationDecision();
        // Authorization is checked before the predicate, so a denied call reports the denial even
        // when the predicate would fail.
        if (!decision.Allowed) { _onDenied?.Invoke(decision); return; }
        if (_canExecute?.Invoke(parameter) ?? true) _execute(parameter);
    }
    public event EventHandler? CanExecuteChanged;
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Without both a policy and an operation the decision is always allowed.
    /// </summary>
    private OperationalAuthorizationDecision AuthorizationDecision() => _authorization is not null && _operation is not null
        ? _authorization.Authorize(_operation.Value)
        : new OperationalAuthorizationDecision(true, "OPERATION_ALLOWED", string.Empty, string.Empty);
    private void OnAuthorizationChanged(object? sender, EventArgs e) => RaiseCanExecuteChanged();
}
