using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>Read-only non-enumerable operational feature membership check.</summary>
    public interface IProviderFeatureSource
    {
        /// <summary>
        /// Answers one code at a time and never lists the full feature set.
        /// </summary>
        ValueTask<bool> HasFeatureAsync(string featureCode, CancellationToken cancellationToken);
    }

    /// <summary>Read-only bounded readiness probe. No token/secret/key material.</summary>
    public interface IProviderReadiness
    {
        /// <summary>
        /// Reports readiness only and carries no token or key material.
        /// </summary>
        ValueTask<bool> IsReadyAsync(CancellationToken cancellationToken);
    }
}
