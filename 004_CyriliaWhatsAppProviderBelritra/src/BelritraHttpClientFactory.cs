/*
 * Builds the HttpClient for gateway calls on a fresh SocketsHttpHandler each time.
 */
namespace Cyrilia.WhatsApp.Provider.Belritra;

public static class BelritraHttpClientFactory
{
    /// <summary>
    /// acceptAnyCertificate skips TLS certificate validation (CYRILIA_BELRITRA_ACCEPT_ANY_CERTIFICATE).
    /// </summary>
    public static HttpClient Create(bool acceptAnyCertificate)
    {
        var handler = new SocketsHttpHandler();
        // With the flag set, every server certificate passes the validation callback.
        if (acceptAnyCertificate) handler.SslOptions.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
        return new HttpClient(handler);
    }
}
