/*
 * Immutable row of per-hour totals for created, sent and failed messages.
 */
using System;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Overview;

public sealed record OverviewHourRow(
    DateTime HourLocal,
    long Created,
    long Sent,
    long Failed);
