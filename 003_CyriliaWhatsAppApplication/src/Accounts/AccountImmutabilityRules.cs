/*
 * Declares records for an account's binding stamp and its counts of dependent work, and an
 * exception whose message is ACCOUNT_DELETED.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record AccountBindingStamp(long AccountId, long BindingRevision, string SourceIdentity, string SourceSchema, string SourceAccountKey);
public sealed record AccountChangeImpact(int FrozenPending, int ProviderOutstanding, int ActiveLeases, int UnfrozenWork, int ScheduledTasks, int AutoReplyRequests);
public sealed class AccountDeletedException : InvalidOperationException { public AccountDeletedException() : base("ACCOUNT_DELETED") { } }
