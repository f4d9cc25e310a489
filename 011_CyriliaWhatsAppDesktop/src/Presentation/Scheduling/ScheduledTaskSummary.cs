/*
 * Turns one scheduler row view model into the display strings for a task list. Each property reads
 * the row and its Source record on every get, so nothing is cached. Target resolves account and
 * collection references against the owning scheduler model's current Accounts and Collections
 * lists. Refresh raises one change notification with a null property name, which WPF binding
 * treats as "all properties changed". Callers invoke it after the row or those lists change.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Scheduling;

public sealed class ScheduledTaskSummary : INotifyPropertyChanged
{
    private SchedulerViewModel _model;

    public ScheduledTaskSummary(ScheduledJobRowViewModel row, SchedulerViewModel model)
    {
        _model = model;
        Row = row;
    }
    public ScheduledJobRowViewModel Row { get; }
    public long Id => Row.Id;
    public string Name => Row.Name;
    public string Task => Row.Task;
    /// <summary>
    /// Hour and minute are zero-padded, so 7:05 appends " · 07:05" to the recurrence text.
    /// </summary>
    public string Recurrence => $"{Row.Recurrence} · {Row.Source.LocalTime.Hour:00}:{Row.Source.LocalTime.Minute:00}";
    public string Enabled => Row.Enabled ? ReplacementText.TaskEnabled : ReplacementText.TaskDisabled;
    /// <summary>
    /// A task counts as active whenever its row does not allow a run request.
    /// </summary>
    public bool IsActive => !Row.CanRequestRun;
    public string Target
    {
        get
        {
            // A null reference becomes empty, so the lookups and the label below still work.
            var reference = Row.Source.TargetReference ?? "";
            // Only references that TryGetLocalAccountId parses are looked up; an id with no
            // matching account keeps the raw reference.
            if (Row.Source.TargetKind == ScheduledTargetKind.Account && ScheduledAccountReference.TryGetLocalAccountId(reference, out var id))
            {
                var account = _model.Accounts.FirstOrDefault(item => item.NotificationAccountId == id);
                reference = account is null ? reference : $"{account.AccountName} · {account.AccountNumber}";
            }
            else if (Row.Source.TargetKind == ScheduledTargetKind.AccountCollection)
            {
                // Collection ids are compared as strings against the reference; when no collection
                // matches, the raw reference stays.
                reference = _model.Collections.FirstOrDefault(item => item.SchedulerAccountCollectionId.ToString() == reference)?.DisplayName ?? reference;
            }
            // Trim removes the trailing space left when the reference is empty; the destination
            // label is always appended.
            return $"{SchedulerLabels.Describe(Row.Source.TargetKind)} {reference}".Trim() + $" · {SchedulerLabels.Describe(Row.Source.Destination)}";
        }
    }
    public string NextRun
    {
        get
        {
            // A task with no scheduled next run shows a dash.
            if (Row.Source.NextRunUtc is not { } utc) return "—";
            try
            {
                // Converts using the task's stored time zone id; an unknown or invalid zone drops
                // to the catch, which shows UTC with a marker.
                var local = TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById(Row.Source.TimeZoneId));
                return local.ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                return utc.ToString("yyyy-MM-dd HH:mm 'UTC'") + " — " + ReplacementText.TaskUnknownTimeZone;
            }
        }
    }
    /// <summary>
    /// Shows accepted when the latest execution completed, or when there is no execution and the
    /// stored last outcome starts with "Completed:" in any letter case; otherwise the row's own
    /// outcome text.
    /// </summary>
    public string Outcome => Row.LatestExecution?.State == ScheduledExecutionState.Completed ||
        (Row.LatestExecution is null && Row.Source.LastOutcome?.StartsWith("Completed:", StringComparison.OrdinalIgnoreCase) == true) ? ReplacementText.TaskAccepted : Row.Outcome;
    public string LastRun => Row.LastExecutionLocal;
    public string ExecutionReference => Row.LatestExecution?.ScheduledJobExecutionId.ToString() ?? "—";
    /// <summary>
    /// The error code is appended only when it is not blank.
    /// </summary>
    public string ExecutionDetails => Row.LatestExecution is { } execution
        ? $"{Outcome} · {ReplacementText.TaskGenerated}: {execution.OutboundCount} · {ReplacementText.Attempts}: {execution.AttemptCount}" + (string.IsNullOrWhiteSpace(execution.ErrorCode) ? "" : " · " + execution.ErrorCode)
        : ReplacementText.TaskNoExecution;
    internal void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    public event PropertyChangedEventHandler? PropertyChanged;
}
