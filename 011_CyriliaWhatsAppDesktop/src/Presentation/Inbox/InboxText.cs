/*
 * Exposes inbox text as static properties, each looking up a key in the InboxStrings resources
 * under the current UI culture. Most properties use their own name as the key through nameof, so
 * renaming a property changes the key it reads. A key missing from the resources shows as the key
 * itself instead of failing.
 */
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using System.Globalization;
using System.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Inbox;

/// <summary>
/// Culture-aware text for the new inbox user interface.
/// </summary>
public static class InboxText
{
    /// <summary>
    /// The base name must match the embedded resources; if no resource set can be found at all,
    /// GetString throws MissingManifestResourceException.
    /// </summary>
    static readonly ResourceManager _resources = new(
        "Cyrilia.WhatsApp.Desktop.Presentation.Inbox.InboxStrings",
        typeof(InboxText).Assembly);

    /// <summary>
    /// Uses a literal key, which matches its property name just as the nameof properties do.
    /// </summary>
    public static string DateOutOfRange => Get("DateOutOfRange");

    /// <summary>
    /// The culture is read on each access; a missing key, e.g. Refresh, returns the text "Refresh".
    /// </summary>
    static string Get(string key) => _resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    public static string Note => Get(nameof(Note));
    public static string Refresh => Get(nameof(Refresh));
    public static string Apply => Get(nameof(Apply));
    public static string Clear => Get(nameof(Clear));
    public static string Sender => Get(nameof(Sender));
    public static string State => Get(nameof(State));
    public static string Advanced => Get(nameof(Advanced));
    public static string Conversation => Get(nameof(Conversation));
    public static string Event => Get(nameof(Event));
    public static string From => Get(nameof(From));
    public static string To => Get(nameof(To));
    public static string Today => Get(nameof(Today));
    public static string AllDates => Get(nameof(AllDates));
    public static string LocalDates => Get(nameof(LocalDates));
    public static string Time => Get(nameof(Time));
    public static string Type => Get(nameof(Type));
    public static string Reason => Get(nameof(Reason));
    public static string Select => Get(nameof(Select));
    public static string Message => Get(nameof(Message));
    public static string Technical => Get(nameof(Technical));
    public static string Id => Get(nameof(Id));
    public static string ProviderEvent => Get(nameof(ProviderEvent));
    public static string ProviderMessage => Get(nameof(ProviderMessage));
    public static string Receiver => Get(nameof(Receiver));
    public static string Member => Get(nameof(Member));
    public static string Reply => Get(nameof(Reply));
    public static string Attempts => Get(nameof(Attempts));
    public static string Completed => Get(nameof(Completed));
    public static string LastError => Get(nameof(LastError));
    public static string LoadMore => Get(nameof(LoadMore));
    public static string Loaded => Get(nameof(Loaded));
    public static string Retry => Get(nameof(Retry));
    public static string InvalidDates => Get(nameof(InvalidDates));
    public static string DetailsChanged => Get(nameof(DetailsChanged));
    public static string Unavailable => Get(nameof(Unavailable));
    public static string NoUnsupported => Get(nameof(NoUnsupported));
    public static string Available => Get(nameof(Available));
    public static string Created => Get(nameof(Created));
    public static string Phone => Get(nameof(Phone));
    public static string MemberPhone => Get(nameof(MemberPhone));
}
