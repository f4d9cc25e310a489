/*
 * Value-compared two-number cursor position; Start equals default, with both numbers zero.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public readonly record struct SourceCursorPosition(long Number1, long Number2)
{
    public static readonly SourceCursorPosition Start = new(0, 0);
}
