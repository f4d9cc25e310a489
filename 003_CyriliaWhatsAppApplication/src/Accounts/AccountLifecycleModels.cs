/*
 * Byte-backed enums for account visibility filters, lifecycle actions and import statuses, with
 * explicit numbers so that reordering members keeps their values.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public enum AccountVisibility : byte
{
    Active = 0,
    Deleted = 1,
    All = 2
}

public enum AccountLifecycleAction : byte
{
    Restore = 0,
    RefreshSourceData = 1,
    Relink = 2
}

public enum AccountImportStatus : byte
{
    New = 0,
    Existing = 1,
    Conflict = 2,
    Restorable = 3
}
