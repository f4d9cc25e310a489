/*
 * Record holding an event's source identity, key, versioned snapshot payload with its hash, and
 * cursor position.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record PreparedBusinessEvent(
    string EventType,
    string SourceCode,
    string SourcePrimaryId,
    byte[] BusinessEventKey,
    int SnapshotVersion,
    string SnapshotPayload,
    byte[] SnapshotHash,
    SourceCursorPosition Cursor);
