/*
 * Wraps an account management store so the setup wizard can tell when a create's outcome is
 * unknown and block writes until that outcome is confirmed. Creating a phone or operation records
 * its command as pending. A failed result, a result carrying an entity id, or an ArgumentException
 * clears the pending command; a success without an id, or any other exception, leaves it set.
 * ReconcileAsync reads the account back and checks for exactly one matching row. CompleteRefresh
 * then clears the pending command once the refreshed view model shows that row saved.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public sealed class AccountSetupWriteGuard : IAccountManagementStore, INotifyPropertyChanged
{
    private readonly IAccountReadStore _reader;
    private readonly IAccountManagementStore _inner;
    /// <summary>
    /// The create command whose outcome is not yet known; while it is non-null, every create and
    /// forwarded write is rejected.
    /// </summary>
    private object? _pending;
    /// <summary>
    /// True only while a create is being awaited; this separates a call still in flight from one
    /// awaiting confirmation.
    /// </summary>
    private bool _writing;
    /// <summary>
    /// Set by ReconcileAsync when the store shows the row, and required by CompleteRefresh before
    /// it clears _pending.
    /// </summary>
    private bool _readConfirmed;

    public AccountSetupWriteGuard(IAccountReadStore reader, IAccountManagementStore inner)
    {
        _reader = reader;
        _inner = inner;
    }

    /// <summary>
    /// False during the write itself, so it turns true only after a create has returned without
    /// settling its outcome.
    /// </summary>
    public bool HasUnconfirmed => _pending is not null && !_writing;
    public bool IsPhonePending => _pending is CreateAccountPhoneCommand;

    public event PropertyChangedEventHandler? PropertyChanged;

    private async Task<AccountMutationResult> CreateAsync(
        object command,
        Func<Task<AccountMutationResult>> create)
    {
        // A second create is refused while one is pending or running, using the same code as
        // ForwardAsync.
        if (_pending is not null || _writing)
        {
            return AccountMutationResult.Reject("SETUP_OUTCOME_UNCONFIRMED");
        }

        // Both fields are set before the await, so a re-entrant call made while the create runs
        // already sees the guard.
        _pending = command;
        _writing = true;
        try
        {
            var result = await create();
            // A failure shows nothing was created and an entity id shows a row was; only Succeeded
            // true with EntityId null keeps _pending.
            if (!result.Succeeded || result.EntityId is not null)
            {
                _pending = null;
            }

            return result;
        }
        catch (ArgumentException)
        {
            // An ArgumentException is treated as a validation rejection with nothing written.
            // Other exceptions propagate and leave _pending set, to be reconciled later.
            _pending = null;
            return AccountMutationResult.Reject(command is CreateAccountPhoneCommand
                ? "SETUP_PHONE_INVALID"
                : "SETUP_VALIDATION_FAILED");
        }
        finally
        {
            // Runs on every exit, including when an exception propagates, so listeners always see
            // HasUnconfirmed re-evaluated.
            _writing = false;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasUnconfirmed)));
        }
    }

    public async Task<bool> ReconcileAsync(CancellationToken cancellationToken)
    {
        var pending = _pending;
        if (pending is null)
        {
            return true;
        }

        // A create still in flight cannot be reconciled yet, so it reports unconfirmed.
        if (_writing)
        {
            return false;
        }

        // Other command types read account 0, and the second switch maps them to false, so they
        // never confirm.
        var accountId = pending switch
        {
            CreateAccountPhoneCommand calling => calling.NotificationAccountId,
            CreateAccountOperationCommand service => service.NotificationAccountId,
            _ => 0L
        };
        var read = await _reader.ReadDetailsAsync(accountId, cancellationToken);
        // A null read, or a read for another account, leaves the command pending.
        if (read?.NotificationAccountId != accountId)
        {
            return false;
        }

        // Exactly one matching row must exist; zero rows or duplicates both fail. A null
        // RenderFormat counts as Text on both sides, so a command with null matches a stored Text
        // row.
        var confirmed = pending switch
        {
            CreateAccountPhoneCommand calling => read.Phones.Count(row => row.OriginalPhone == calling.OriginalPhone &&
                row.IsPrimary == calling.IsPrimary && row.IsEnabled == calling.IsEnabled &&
                row.IsSelected == calling.IsSelected) == 1,
            CreateAccountOperationCommand service => read.Operations.Count(row =>
                row.OperationCode == service.OperationCode && row.IsEnabled == service.IsEnabled &&
                row.ShowBalance == service.ShowBalance && row.PhoneSelectionMode == service.PhoneSelectionMode &&
                row.DestinationPolicy == service.DestinationPolicy && row.ContentMode == service.ContentMode &&
                (row.RenderFormat ?? DailyRenderFormat.Text) == (service.RenderFormat ?? DailyRenderFormat.Text)) == 1,
            _ => false
        };
        // _pending may change during the await, so the confirmation is kept only if the same
        // command is still pending.
        _readConfirmed = confirmed && _pending == pending;
        return confirmed;
    }

    internal bool CompleteRefresh(AccountDetailsViewModel saved)
    {
        // Requires a confirmed read, plus exactly one identical row in the refreshed view model
        // that is not dirty. An unsaved local row that merely matches therefore does not clear the
        // guard.
        if (_readConfirmed && (_pending switch
            {
                CreateAccountPhoneCommand calling => saved.NotificationAccountId == calling.NotificationAccountId &&
                    saved.Phones.Count(row => row.OriginalPhone == calling.OriginalPhone &&
                        row.IsPrimary == calling.IsPrimary && row.IsEnabled == calling.IsEnabled &&
                        row.IsSelected == calling.IsSelected && !row.IsDirty) == 1,
                CreateAccountOperationCommand service => saved.NotificationAccountId == service.NotificationAccountId &&
                    saved.Operations.Count(row => row.OperationCode == service.OperationCode &&
                        row.IsEnabled == service.IsEnabled && row.ShowBalance == service.ShowBalance &&
                        row.PhoneSelectionMode == service.PhoneSelectionMode &&
                        row.DestinationPolicy == service.DestinationPolicy && row.ContentMode == service.ContentMode &&
                        (row.RenderFormat ?? DailyRenderFormat.Text) == (service.RenderFormat ?? DailyRenderFormat.Text) &&
                        !row.IsDirty) == 1,
                _ => false
            }))
        {
            // Clearing reopens all writes and notifies listeners that HasUnconfirmed may have
            // changed.
            _pending = null;
            _readConfirmed = false;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasUnconfirmed)));
            return true;
        }

        // The guard stays in place, and _readConfirmed is kept for a later refresh.
        return false;
    }

    /// <summary>
    /// When something is pending or being written, the inner store is not called at all and a
    /// rejection is returned instead.
    /// </summary>
    private Task<AccountMutationResult> ForwardAsync(Func<Task<AccountMutationResult>> write) =>
        _pending is null && !_writing
            ? write()
            : Task.FromResult(AccountMutationResult.Reject("SETUP_OUTCOME_UNCONFIRMED"));

    /// <summary>
    /// Only the two creates go through CreateAsync and can become pending; every other operation
    /// goes through ForwardAsync.
    /// </summary>
    public Task<AccountMutationResult> CreatePhoneAsync(CreateAccountPhoneCommand command, CancellationToken ct) =>
        CreateAsync(command, () => _inner.CreatePhoneAsync(command, ct));

    public Task<AccountMutationResult> CreateOperationAsync(CreateAccountOperationCommand command, CancellationToken ct) =>
        CreateAsync(command, () => _inner.CreateOperationAsync(command, ct));

    public Task<AccountMutationResult> UpdateAccountAsync(UpdateNotificationAccountCommand command, CancellationToken ct) =>
        ForwardAsync(() => _inner.UpdateAccountAsync(command, ct));

    public Task<AccountMutationResult> UpdatePhoneAsync(UpdateAccountPhoneCommand command, CancellationToken ct) =>
        ForwardAsync(() => _inner.UpdatePhoneAsync(command, ct));

    public Task<AccountMutationResult> DeletePhoneAsync(DeleteAccountPhoneCommand command, CancellationToken ct) =>
        ForwardAsync(() => _inner.DeletePhoneAsync(command, ct));

    public Task<AccountMutationResult> UpdateOperationAsync(UpdateAccountOperationCommand command, CancellationToken ct) =>
        ForwardAsync(() => _inner.UpdateOperationAsync(command, ct));

    public Task<AccountMutationResult> LinkGroupAsync(LinkAccountGroupCommand command, CancellationToken ct) =>
        ForwardAsync(() => _inner.LinkGroupAsync(command, ct));

    public Task<AccountMutationResult> UpdateGroupLinkAsync(
        UpdateAccountGroupLinkCommand command,
        CancellationToken ct) => ForwardAsync(() => _inner.UpdateGroupLinkAsync(command, ct));

    public Task<AccountMutationResult> DeleteGroupLinkAsync(
        DeleteAccountGroupLinkCommand command,
        CancellationToken ct) => ForwardAsync(() => _inner.DeleteGroupLinkAsync(command, ct));
}
