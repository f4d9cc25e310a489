/*
 * Persists the state of an in-flight update, including its phase and last error, as one JSON file,
 * so a later run can continue or repair it.
 */
using System.Text.Json;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

public enum UpdateRecoveryPhase
{
    Noop,
    Downloaded,
    ApplyRequested,
    MigratingDatabase,
    MaintenanceRequired
}

public sealed record UpdateRecoveryState(
    string TargetVersion,
    string Source,
    int CurrentProductSchema,
    int TargetProductSchema,
    string? MigrationBundlePath,
    bool RestartWorker,
    UpdateRecoveryPhase Phase,
    DateTimeOffset UpdatedUtc,
    string? LastError = null);

/// <summary>
/// Keeps the state of an update in flight as one JSON file in the update state directory.
/// </summary>
public sealed class UpdateRecoveryStateStore(CyriliaProgramPaths paths)
{
    private readonly string _path = Path.Combine(paths.UpdateStateDirectory, "update-recovery.json");

    /// <summary>
    /// No file means no update in flight and gives null.
    /// </summary>
    public UpdateRecoveryState? Load() => File.Exists(_path) ? JsonSerializer.Deserialize<UpdateRecoveryState>(File.ReadAllText(_path)) : null;

    /// <summary>
    /// Each save overwrites the whole file.
    /// </summary>
    public void Save(UpdateRecoveryState state) => File.WriteAllText(_path, JsonSerializer.Serialize(state));

    /// <summary>
    /// File.Delete does not throw when the file is already gone, so Clear can run twice.
    /// </summary>
    public void Clear() => File.Delete(_path);
}
