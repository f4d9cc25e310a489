/*
 * Whether ingesting inserted an event, and the cursor stored.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record IngestResult(bool EventInserted, SourceCursorPosition StoredCursor);
