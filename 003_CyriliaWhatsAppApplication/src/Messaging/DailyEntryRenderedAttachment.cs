/*
 * Immutable record pairing a file name and a versioned rendered document with content hash bytes.
 */
using Cyrilia.WhatsApp.Application.Rendering;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record DailyEntryRenderedAttachment(
    string FileName,
    VersionedRenderedDocument Document,
    byte[] ContentHash);
