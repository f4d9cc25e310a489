using System;
using System.Collections.Generic;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>Provider QR image response.</summary>
public sealed record ProviderQrResult(string? Content, string? Image, string? Status, string? LastStatus, string? Error);

/// <summary>WhatsApp group returned from provider endpoints.</summary>
public sealed record ProviderGroup(string Id, string Name, bool CanReceive = true, bool? IsReadOnly = null, bool? IsLocked = null, bool? IsAnnounce = null, int ParticipantCount = 0);

/// <summary>WhatsApp group participant returned from provider endpoints.</summary>
public sealed record ProviderGroupParticipant(string? Id, string? PhoneNumber, string? DisplayName, bool IsAdmin, bool IsSuperAdmin);

/// <summary>Provider group details.</summary>
public sealed record ProviderGroupDetails(ProviderGroup Group, IReadOnlyList<ProviderGroupParticipant> Participants);

/// <summary>WhatsApp session returned from provider endpoints.</summary>
public sealed record ProviderWhatsAppSession(
    Guid Id,
    string? Name,
    string? Status,
    string? PhoneNumber,
    bool IsActive,
    DateTime CreationTime,
    DateTime? LastSyncTime,
    bool? WebhookEnabled = null,
    bool WebhookSyncPending = false);

/// <summary>Provider rejected a session operation.</summary>
public sealed class ProviderSessionOperationException : Exception
{
    public ProviderSessionOperationException(int statusCode) : base($"Provider rejected the session operation (HTTP {statusCode}).") => StatusCode = statusCode;

    /// <summary>Provider response status code.</summary>
    public int StatusCode { get; }
}
