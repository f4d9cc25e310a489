/*
 * Abstract base for authentication-required errors; each subclass inherits the fixed message set
 * by the protected constructor.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    public abstract class ProviderAuthenticationException : System.InvalidOperationException
    {
        protected ProviderAuthenticationException()
            : base("Provider authentication is required.")
        {
        }
    }
}
