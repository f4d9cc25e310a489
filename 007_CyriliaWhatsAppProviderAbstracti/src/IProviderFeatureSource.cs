using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>
/// Performs normal Belritra client-plan feature discovery for provider service
/// families. This is not used to enforce incoming-message delivery policy.
/// </summary>
public interface IProviderFeatureSource
{
    /// <summary>
    /// ValueTask lets an answer that is already available complete without allocating a Task.
    /// </summary>
    ValueTask<bool> HasFeatureAsync(string featureCode, CancellationToken cancellationToken);
}
