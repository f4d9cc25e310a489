using Cyrilia.WhatsApp.Application.Formatting;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Reads and saves the money format settings; a save with a stale row version returns false.
/// </summary>
public interface IMoneyFormatSettingsStore
{
    Task<MoneyFormatSettingsSnapshot> ReadAsync(CancellationToken cancellationToken);
    Task<bool> SaveAsync(MoneyFormatOptions options, byte[]? expectedRowVersion, string operatorName, CancellationToken cancellationToken);
}
