namespace Cyrilia.WhatsApp.Migration;

/// <summary>
/// Event ids, one per stage of a run, numbered from 4600.
/// </summary>
internal static class MigrationLogEvents
{
    internal const int Started = 4600;
    internal const int PlanCreated = 4601;
    internal const int ApplyStarted = 4602;
    internal const int ApplyCompleted = 4603;
    internal const int UsageRejected = 4604;
    internal const int Failed = 4605;
}
