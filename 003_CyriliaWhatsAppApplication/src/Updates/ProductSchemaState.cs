namespace Cyrilia.WhatsApp.Application.Updates;

/// <summary>
/// Snapshot of the product schema from the selected DB provider.
/// </summary>
public sealed record ProductSchemaState(int CurrentVersion);
