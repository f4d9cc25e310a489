/*
 * Byte-sized account import status: new, existing or conflict, with 0 as New.
 */
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Accounts;

public enum AccountImportStatus : byte
{
    New = 0,
    Existing = 1,
    Conflict = 2
}
