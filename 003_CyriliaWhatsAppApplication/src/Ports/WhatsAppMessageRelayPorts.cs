/*
 * Immutable positional records that carry relay data through ports: a claimed template follow-up
 * with its lease, provider account details, a stored token session and a manual send target. They
 * hold no logic; equality and with-copies come from the record type.
 */
using Cyrilia.WhatsApp.Application;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// FailureCount is zero unless the caller passes a count.
/// </summary>
public sealed record ClaimedTemplateFollowUp(
    long OutboundMessageId,
    Guid LeaseToken,
    DateTime LeaseExpiresUtc,
    TemplateRequestPhase Phase,
    FrozenTemplateSendRequest Request,
    Guid? RequestId,
    int FailureCount = 0);

public sealed record ProviderAccountMetadata(
    string ProviderCode,
    string BaseUrl,
    string UserName,
    ProviderCustomerInfo Customer);

public sealed record ActiveProviderAccount(
    long ProviderAccountId,
    string ProviderCode,
    string BaseUrl,
    string UserName,
    string CompanyName,
    IReadOnlyList<string> Features);

/// <summary>
/// Every token field and the expiry may be null.
/// </summary>
public sealed record StoredProviderSession(
    long ProviderAccountId,
    string? AccessToken,
    string? RefreshToken,
    string? TokenType,
    string? Scope,
    DateTime? ExpiresUtc);

/// <summary>
/// NotificationAccountId and WorkStamp default to null when omitted.
/// </summary>
public sealed record ManualOutboundTarget(
    RecipientType RecipientType,
    string RecipientAddress,
    long? NotificationAccountId = null,
    AccountWorkStamp? WorkStamp = null);
