/*
 * Wraps a delegate as an ICommand gated by an optional predicate and an optional authorization
 * check for one operation. The policy is asked on every CanExecute and Execute, and its change
 * notifications re-raise CanExecuteChanged so bound controls re-query.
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

    public RelayCommand(
        Action<object?> execute,
        Predicate<object?>? canExecute = null,
        IOperationalAuthorizationPolicy? authorization = null,
        OperationalOperation? operation = null,
        Action<OperationalAuthorizationDecision>? onDenied = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        _authorization = authorization;
        _operation = operation;
        _onDenied = onDenied;
        // Each policy Changed event re-raises CanExecuteChanged through OnAuthorizationChanged.
        if (_authorization != null) _authorization.Changed += OnAuthorizationChanged;
    }

    public bool CanExecute(object? parameter)
        => (_canExecute?.Invoke(parameter) ?? true) && AuthorizationDecision().Allowed;

    public void Execute(object? parameter)
    {
        var decision = AuthorizationDecision();
        // Authorization is checked before the predicate, so onDenied runs on denial even when the
        // predicate would also reject.
        if (!decision.Allowed)
        {
            _onDenied?.Invoke(decision);
            return;
        }

        // Execute may be called without a prior CanExecute, so the predicate is checked again; a
        // false result returns silently without onDenied.
        if (_canExecute?.Invoke(parameter) ?? true)
        {
            _execute(parameter);
        }
    }

    public event EventHandler? CanExecuteChanged;
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Unless both a policy and an operation are set, the command is treated as allowed.
    /// </summary>
    private OperationalAuthorizationDecision AuthorizationDecision()
        => _authorization is not null && _operation is not null
            ? _authorization.Authorize(_operation.Value)
            : new OperationalAuthorizationDecision(true, "OPERATION_ALLOWED", string.Empty, string.Empty);

    private void OnAuthorizationChanged(object? sender, EventArgs e) => RaiseCanExecuteChanged();
}
