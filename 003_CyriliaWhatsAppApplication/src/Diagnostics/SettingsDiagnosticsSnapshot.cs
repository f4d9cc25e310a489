/*
 * Immutable record of the settings and feature flags reported for diagnostics, such as provider
 * mode, SQL driver and update source.
 */
namespace Cyrilia.WhatsApp.Application.Diagnostics;

public sealed record SettingsDiagnosticsSnapshot(
    int ProductSchema,
    string SqlDriver,
    string ProviderMode,
    bool TransferGenerationEnabled,
    bool ProviderLiveConnectionEnabled,
    bool TransferLiveSendEnabled,
    bool DailyEntriesScanEnabled,
    bool TransferShadowScanEnabled,
    string UpdateSource,
    bool UpdateEnabled,
    string WorkerServiceName);
