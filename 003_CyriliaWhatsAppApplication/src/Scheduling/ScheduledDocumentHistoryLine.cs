/*
 * Positional record holding one history entry; instances compare by value across all four fields.
 */
using System;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public sealed record ScheduledDocumentHistoryLine(string EventType, string SourcePrimaryId, DateTime CreatedUtc, string SnapshotPayload);
