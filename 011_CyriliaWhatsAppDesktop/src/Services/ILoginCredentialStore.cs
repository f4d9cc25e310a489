/*
 * Loads, saves and clears the saved login credentials.
 */
namespace Cyrilia.WhatsApp.Desktop.Services;

public interface ILoginCredentialStore
{
    SavedLoginCredentials Load();
    void Save(SavedLoginCredentials credentials);
    void Clear();
}
