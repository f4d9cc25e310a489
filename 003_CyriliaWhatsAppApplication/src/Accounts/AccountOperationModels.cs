/*
 * Immutable records for an account operation's activation capture, which holds its boundary record
 * alongside binding and revision data.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record AccountOperationActivationCapture(AccountBindingStamp Binding, long? OperationId, long OperationRevision, string OperationCode, AccountOperationBoundary Boundary);
public sealed record AccountOperationBoundary(string SourceVariant, long Number1, long Number2);
