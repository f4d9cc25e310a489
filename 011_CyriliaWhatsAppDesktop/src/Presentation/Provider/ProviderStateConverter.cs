/*
 * Supplies the provider screens' localized text and turns provider state values into that text for
 * WPF bindings. ProviderText reads each string from the embedded ProviderStrings resources for the
 * current UI culture on every access. ProviderStateConverter picks a mapping from its
 * ConverterParameter. Booleans become enabled/disabled or connected/disconnected wording, and a
 * byte destination code becomes a destination label. Anything else is treated as a connection
 * state string and passed to Connection, which other code can also call directly.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Data;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider
{
    /// <summary>
    /// Static string table whose property names match resource keys one to one. A key that resolves
    /// in no culture throws on first read rather than showing an empty label.
    /// </summary>
    public static class ProviderText
    {
        /// <summary>
        /// The base name must equal the embedded resource's manifest name; otherwise GetString
        /// throws MissingManifestResourceException for every key.
        /// </summary>
        private static readonly ResourceManager Resources = new ResourceManager(
            "Cyrilia.WhatsApp.Desktop.Presentation.Provider.ProviderStrings",
            typeof(ProviderText).Assembly);

        /// <summary>
        /// Uses normal resource fallback from CurrentUICulture toward the neutral resources. A null
        /// result means no culture holds the key, and the exception message names it, e.g. "Missing
        /// provider text: SignIn".
        /// </summary>
        private static string Get(string key) =>
            Resources.GetString(key, CultureInfo.CurrentUICulture) ??
            throw new MissingManifestResourceException("Missing provider text: " + key);

        public static string Title => Get("Title");
        public static string ConnectionTab => Get("ConnectionTab");
        public static string Subtitle => Get("Subtitle");
        public static string Refresh => Get("Refresh");
        public static string SignIn => Get("SignIn");
        public static string SignOut => Get("SignOut");
        public static string Advanced => Get("Advanced");
        public static string AuthNote => Get("AuthNote");
        public static string User => Get("User");
        public static string Company => Get("Company");
        public static string Expires => Get("Expires");
        public static string ProviderCode => Get("ProviderCode");
        public static string BaseUrl => Get("BaseUrl");
        public static string AccountEnabled => Get("AccountEnabled");
        public static string TokenType => Get("TokenType");
        public static string Scope => Get("Scope");
        public static string AccountId => Get("AccountId");
        public static string AccountUpdated => Get("AccountUpdated");
        public static string SessionUpdated => Get("SessionUpdated");
        public static string Sessions => Get("Sessions");
        public static string NewSession => Get("NewSession");
        public static string Search => Get("Search");
        public static string SessionName => Get("SessionName");
        public static string Id => Get("Id");
        public static string Phone => Get("Phone");
        public static string Connection => Get("Connection");
        public static string Activation => Get("Activation");
        public static string Reception => Get("Reception");
        public static string SyncPending => Get("SyncPending");
        /// <summary>
        /// Enabled and Disabled are shared by the "reception" and "active" converter mappings, so
        /// rewording them changes both.
        /// </summary>
        public static string Enabled => Get("Enabled");
        public static string Disabled => Get("Disabled");
        public static string Unmanaged => Get("Unmanaged");
        /// <summary>
        /// Connected and Disconnected serve both the boolean "connected" mapping and the string
        /// states handled in Connection.
        /// </summary>
        public static string Connected => Get("Connected");
        public static string Disconnected => Get("Disconnected");
        public static string Stopped => Get("Stopped");
        public static string Stopping => Get("Stopping");
        public static string Starting => Get("Starting");
        public static string NeedsQr => Get("NeedsQr");
        public static string Failed => Get("Failed");
        public static string Unknown => Get("Unknown");
        public static string SessionCountFormat => Get("SessionCountFormat");
        public static string LoadedRoutesFormat => Get("LoadedRoutesFormat");
        public static string SelectSession => Get("SelectSession");
        public static string Start => Get("Start");
        public static string Stop => Get("Stop");
        public static string Restart => Get("Restart");
        public static string Activate => Get("Activate");
        public static string Deactivate => Get("Deactivate");
        public static string EnableReception => Get("EnableReception");
        public static string DisableReception => Get("DisableReception");
        public static string ShowQr => Get("ShowQr");
        public static string CheckConnection => Get("CheckConnection");
        public static string QrNote => Get("QrNote");
        public static string QrEmpty => Get("QrEmpty");
        public static string DeleteSession => Get("DeleteSession");
        public static string CreatedAt => Get("CreatedAt");
        public static string LastSync => Get("LastSync");
        public static string Routes => Get("Routes");
        public static string NewRoute => Get("NewRoute");
        public static string EditRoute => Get("EditRoute");
        public static string RouteOperation => Get("RouteOperation");
        public static string Branch => Get("Branch");
        public static string Destination => Get("Destination");
        public static string Priority => Get("Priority");
        public static string TargetSession => Get("TargetSession");
        public static string RouteEnabled => Get("RouteEnabled");
        public static string CachedConnection => Get("CachedConnection");
        public static string AllDestinations => Get("AllDestinations");
        public static string PrivateDestination => Get("PrivateDestination");
        public static string GroupDestination => Get("GroupDestination");
        public static string RouteHelp => Get("RouteHelp");
        public static string RouteKeyLocked => Get("RouteKeyLocked");
        public static string RouteTargetRequired => Get("RouteTargetRequired");
        public static string RouteUnavailable => Get("RouteUnavailable");
        public static string NoCatalog => Get("NoCatalog");
        public static string Save => Get("Save");
        public static string Cancel => Get("Cancel");
        public static string Close => Get("Close");
        public static string Create => Get("Create");
        public static string SaveConnection => Get("SaveConnection");
        public static string SaveRoute => Get("SaveRoute");
        public static string NewSessionTitle => Get("NewSessionTitle");
        public static string CreateNote => Get("CreateNote");
        public static string NewSessionReception => Get("NewSessionReception");
        public static string CreateNameRequired => Get("CreateNameRequired");
        public static string CreateConfirmed => Get("CreateConfirmed");
        public static string DiscardQuestion => Get("DiscardQuestion");
        public static string Discard => Get("Discard");
        public static string KeepEditing => Get("KeepEditing");
        public static string Unsaved => Get("Unsaved");
        public static string ReadbackRequired => Get("ReadbackRequired");
        public static string AccountUnavailable => Get("AccountUnavailable");
        public static string AuthenticationRequired => Get("AuthenticationRequired");
        public static string EmptySessions => Get("EmptySessions");
        public static string EmptyRoutes => Get("EmptyRoutes");
        public static string NoSearchMatches => Get("NoSearchMatches");
        public static string ConnectionChanged => Get("ConnectionChanged");
        public static string UrlInvalid => Get("UrlInvalid");
        public static string AccountValidation => Get("AccountValidation");
        public static string SignInTitle => Get("SignInTitle");
        public static string SignInNote => Get("SignInNote");
        public static string Password => Get("Password");
        public static string Login => Get("Login");
        public static string IdentityMismatch => Get("IdentityMismatch");
        public static string IdentityUnavailable => Get("IdentityUnavailable");
        public static string ReadOnlyAccount => Get("ReadOnlyAccount");
        public static string ProviderReadbackFailed => Get("ProviderReadbackFailed");
        public static string ConnectionConfirmed => Get("ConnectionConfirmed");
        public static string ConnectionUnconfirmed => Get("ConnectionUnconfirmed");
        public static string ConnectionCheckFailed => Get("ConnectionCheckFailed");
        public static string SignInSucceeded => Get("SignInSucceeded");
        public static string UncertainMutation => Get("UncertainMutation");
        public static string EditorRecoveryHelp => Get("EditorRecoveryHelp");
        public static string SignInFailed => Get("SignInFailed");
    }

    /// <summary>
    /// Stateless one-way converter. The ConverterParameter string picks the mapping. A missing,
    /// unrecognized or non-string parameter falls through to the connection-state mapping, where
    /// any non-string value becomes null and shows Unknown.
    /// </summary>
    public sealed class ProviderStateConverter : IValueConverter
    {
        /// <summary>
        /// The boolean mappings differ on null. "reception" gives Enabled for true, Disabled for
        /// false, and Unmanaged for null or any non-bool, so a nullable source can show an unset
        /// setting. "connected" and "active" treat null or non-bool as Disconnected and Disabled.
        /// "destination" matches only a boxed byte, so an int 1 from the source shows Unknown
        /// rather than the private label. Bytes 0, 1 and 2 give the all, private and group labels;
        /// e.g. (byte)2 gives GroupDestination and (byte)5 gives Unknown.
        /// </summary>
        public object Convert(
            object value, Type targetType, object parameter, CultureInfo culture) =>
            (parameter as string) switch
            {
                "reception" => value is bool enabled
                    ? enabled ? ProviderText.Enabled : ProviderText.Disabled
                    : ProviderText.Unmanaged,
                "connected" => value is bool connected && connected
                    ? ProviderText.Connected : ProviderText.Disconnected,
                "active" => value is bool active && active
                    ? ProviderText.Enabled : ProviderText.Disabled,
                "destination" => value is byte destination
                    ? destination switch
                    {
                        0 => ProviderText.AllDestinations,
                        1 => ProviderText.PrivateDestination,
                        2 => ProviderText.GroupDestination,
                        _ => ProviderText.Unknown
                    }
                    : ProviderText.Unknown,
                _ => Connection(value as string)
            };

        /// <summary>
        /// Normalizes by trimming and upper-casing with the invariant culture before matching, so "
        /// working " and "Working" both give Connected. Null, empty or whitespace-only input gives
        /// Unknown, since whitespace trims to empty. A state outside the known set is returned as
        /// the original string, with its spacing and casing unchanged, so unlisted provider states
        /// still display rather than disappearing.
        /// </summary>
        public static string Connection(string state) =>
            state?.Trim().ToUpperInvariant() switch
            {
                "WORKING" or "CONNECTED" => ProviderText.Connected,
                "STOPPED" => ProviderText.Stopped,
                "STOPPING" => ProviderText.Stopping,
                "STARTING" => ProviderText.Starting,
                "SCAN_QR_CODE" => ProviderText.NeedsQr,
                "FAILED" => ProviderText.Failed,
                "DISCONNECTED" => ProviderText.Disconnected,
                "" or null => ProviderText.Unknown,
                _ => state
            };

        /// <summary>
        /// Always throws, so bindings using this converter must not push values back to their
        /// source.
        /// </summary>
        public object ConvertBack(
            object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
