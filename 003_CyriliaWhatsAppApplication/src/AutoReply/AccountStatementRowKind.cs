/*
 * Statement row kinds stored in one byte, numbered from 1, so 0 names no kind.
 */
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public enum AccountStatementRowKind : byte
{
    OpeningBalance = 1,
    Movement = 2,
    Total = 3,
    ClosingBalance = 4
}
