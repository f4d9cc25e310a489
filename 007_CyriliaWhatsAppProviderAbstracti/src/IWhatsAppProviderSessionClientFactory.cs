namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>
    /// Creates a session client for a resolved provider endpoint.
    /// </summary>
    public interface IWhatsAppProviderSessionClientFactory
    {
        /// <summary>
        /// Takes an already resolved base URL and does not resolve the endpoint itself.
        /// </summary>
        IWhatsAppProviderSessionClient Create(string baseUrl);
    }
}
