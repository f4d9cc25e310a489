/*
 * Holds a server base URL with a user name and password.
 */
namespace Cyrilia.WhatsApp.Desktop.Services;

public sealed record SavedLoginCredentials(string BaseUrl, string UserName, string Password);
