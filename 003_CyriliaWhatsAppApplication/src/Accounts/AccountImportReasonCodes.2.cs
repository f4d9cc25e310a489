/*
 * Fixed reason-code strings, all in upper snake case, for reporting why an account import preview
 * or import ended as it did. Being const, the values are copied into calling assemblies at compile
 * time, so a changed string needs those assemblies rebuilt.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public static class AccountImportReasonCodes
{
    public const string NewAccount = "NEW_ACCOUNT";
    public const string ExistingMatch = "EXISTING_MATCH";
    public const string AccountDeleted = "ACCOUNT_DELETED";
    public const string SourceDataChanged = "SOURCE_DATA_CHANGED";
    public const string LegacySourceRequiresReview = "LEGACY_SOURCE_REQUIRES_REVIEW";
    public const string InvalidSourceIdentity = "INVALID_SOURCE_IDENTITY";
    public const string InvalidSourceSchema = "INVALID_SOURCE_SCHEMA";
    public const string InvalidSourceKey = "INVALID_SOURCE_KEY";
    public const string AccountNumberTooLong = "ACCOUNT_NUMBER_TOO_LONG";
    public const string AccountNameTooLong = "ACCOUNT_NAME_TOO_LONG";
    public const string SourceChangedSincePreview = "SOURCE_CHANGED_SINCE_PREVIEW";
    public const string SourceAccountNotFound = "SOURCE_ACCOUNT_NOT_FOUND";
}
