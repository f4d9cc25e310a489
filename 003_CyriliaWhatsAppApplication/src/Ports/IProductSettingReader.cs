/*
 * Typed product setting lookup by key. Boolean and integer reads take a caller fallback, while
 * string reads have none and return a nullable value.
 */
namespace Cyrilia.WhatsApp.Application.Ports;

public interface IProductSettingReader
{
    Task<bool> GetBooleanAsync(string key, bool fallback, CancellationToken cancellationToken);
    Task<int> GetInt32Async(string key, int fallback, CancellationToken cancellationToken);
    Task<string?> GetStringAsync(string key, CancellationToken cancellationToken);
}
