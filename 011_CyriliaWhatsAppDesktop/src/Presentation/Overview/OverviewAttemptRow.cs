/*
 * Immutable row for one message attempt, with start time, state, result, code and optional
 * duration.
 */
using System;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Overview;

public sealed record OverviewAttemptRow(
    DateTime StartedLocal,
    long MessageId,
    string Operation,
    string State,
    int Attempt,
    string Result,
    string Code,
    int? Duration);
