/*
 * Wraps an asynchronous delegate as an ICommand that is gated by an optional predicate and by an
 * optional authorization policy for one operation. CanExecute and Execute each ask the policy
 * afresh, and a denied Execute passes the decision to the callback instead of running. While the
 * delegate is awaited, the command reports itself unavailable. The policy's Changed event
 * re-raises CanExecuteChanged until Dispose detaches it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class AsyncRelayCommand : ICommand, IDisposable
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private readonly IOperationalAuthorizationPolicy? _authorization;
    private readonly OperationalOperation? _operation;
    private readonly Action<OperationalAuthorizationDecision>? _onDenied;
    /// <summary>
    /// Set while the delegate is awaited, so CanExecute returns false and a second invocation
    /// cannot start a parallel run.
    /// </summary>
    private bool _isExecuting;

    public AsyncRelayCommand(
        Func<Task> execute,
        Func<bool>? canExecute = null,
        IOperationalAuthorizationPolicy? authorization = null,
        OperationalOperation? operation = null,
        Action<OperationalAuthorizationDecision>? onDenied = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        _authorization = authorization;
        _operation = operation;
        _onDenied = onDenied;

        if (_authorization is not null)
        {
            _authorization.Changed += OnAuthorizationChanged;
        }
    }

    public bool CanExecute(object? parameter)
    {
        if (_isExecuting)
        {
            return false;
        }

        var canExecute = _canExecute?.Invoke() ?? true;
        return canExecute && AuthorizationDecision().Allowed;
    }

    public async void Execute(object? parameter)
    {
        // Authorization is checked before the busy flag and predicate, so a denied caller gets the
        // callback even while a run is in progress.
        var authorization = AuthorizationDecision();
        if (!authorization.Allowed)
        {
            _onDenied?.Invoke(authorization);
            return;
        }

        // Rechecked here because Execute can be called without a prior CanExecute.
        if (_isExecuting || !(_canExecute?.Invoke() ?? true))
        {
            return;
        }

        try
        {
            _isExecuting = true;
            RaiseCanExecuteChanged();
            // ConfigureAwait(true) resumes on the captured context, so the finally block raises
            // CanExecuteChanged there.
            await _execute().ConfigureAwait(true);
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    private OperationalAuthorizationDecision AuthorizationDecision()
    {
        // The policy is consulted only when both a policy and an operation were supplied;
        // otherwise the command is allowed.
        return _authorization is not null && _operation.HasValue
            ? _authorization.Authorize(_operation.Value)
            : new OperationalAuthorizationDecision(true, "OPERATION_ALLOWED", string.Empty, string.Empty);
    }

    private void OnAuthorizationChanged(object? sender, EventArgs e)
    {
        RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Unhooks the command from the policy so a disposed owner does not keep it alive.
    /// </summary>
    public void Dispose()
    {
        if (_authorization is not null)
        {
            _authorization.Changed -= OnAuthorizationChanged;
        }
    }
}
