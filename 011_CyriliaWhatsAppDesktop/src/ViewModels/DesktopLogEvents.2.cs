/*
 * Fixed logging event IDs from 4500 to 4504 for desktop view-model log calls, each named after its
 * own field, so entries can be filtered by number or by name.
 */
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

internal static class DesktopLogEvents
{
    internal static readonly EventId OperationFailed = new(4500, nameof(OperationFailed));
    internal static readonly EventId CredentialStoreFailed = new(4501, nameof(CredentialStoreFailed));
    internal static readonly EventId ManualSendQueued = new(4502, nameof(ManualSendQueued));
    internal static readonly EventId UiOperationFailed = new(4503, nameof(UiOperationFailed));
    internal static readonly EventId AuthorizationDenied = new(4504, nameof(AuthorizationDenied));
}
