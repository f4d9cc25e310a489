/*
 * Exposes localized strings for the compose screens as static properties. Each property looks up a
 * resource whose key is the property's own name. Every lookup goes through one shared
 * ResourceManager and uses the current UI culture at the moment of the read. When no string is
 * found, the lookup returns the key itself.
 */
using System.Globalization;
using System.Resources;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Composition;
public static class ComposeText
{
    /// <summary>
    /// The base name must match the full name of the compiled resource in this assembly. If no
    /// resource set can be found at all, GetString throws MissingManifestResourceException instead
    /// of returning null, and the fallback in Get does not cover that case.
    /// </summary>
    private static readonly ResourceManager _resources = new(
        "Cyrilia.WhatsApp.Desktop.Presentation.Composition.ComposeStrings",
        typeof(ComposeText).Assembly);
    /// <summary>
    /// CurrentUICulture is read on each call, so changing the culture at run time affects later
    /// reads. GetString walks from the specific culture to its parents and then to the neutral
    /// resources. A key absent everywhere returns null, which becomes the key text; for example, a
    /// missing Refresh entry shows the word Refresh.
    /// </summary>
    private static string Get(string key) => _resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>
    /// nameof keeps each key equal to its property name. Renaming a property therefore changes the
    /// key it looks up, and the matching entry in the resource file must be renamed too, or the
    /// bare name will appear in the UI. No value is cached here, so each read repeats the lookup.
    /// </summary>
    public static string WindowTitle => Get(nameof(WindowTitle));
    public static string FinancialTitle => Get(nameof(FinancialTitle));
    public static string PlainTitle => Get(nameof(PlainTitle));
    public static string EditPhase => Get(nameof(EditPhase));
    public static string ReviewPhase => Get(nameof(ReviewPhase));
    public static string QueuedPhase => Get(nameof(QueuedPhase));
    public static string Financial => Get(nameof(Financial));
    public static string Plain => Get(nameof(Plain));
    public static string Intro => Get(nameof(Intro));
    public static string Recipient => Get(nameof(Recipient));
    public static string RecipientHint => Get(nameof(RecipientHint));
    public static string GroupTargets => Get(nameof(GroupTargets));
    public static string Session => Get(nameof(Session));
    public static string SessionIdentity => Get(nameof(SessionIdentity));
    public static string Template => Get(nameof(Template));
    public static string TemplateIdentity => Get(nameof(TemplateIdentity));
    public static string PublishedSelection => Get(nameof(PublishedSelection));
    public static string TemplateUnavailable => Get(nameof(TemplateUnavailable));
    public static string Account => Get(nameof(Account));
    public static string AccountIdentity => Get(nameof(AccountIdentity));
    public static string Search => Get(nameof(Search));
    public static string More => Get(nameof(More));
    public static string Parameters => Get(nameof(Parameters));
    public static string From => Get(nameof(From));
    public static string To => Get(nameof(To));
    public static string Operation => Get(nameof(Operation));
    public static string OperationSearch => Get(nameof(OperationSearch));
    public static string OperationIdentity => Get(nameof(OperationIdentity));
    public static string DocumentNumber => Get(nameof(DocumentNumber));
    public static string PublicNumber => Get(nameof(PublicNumber));
    public static string Date => Get(nameof(Date));
    public static string Amount => Get(nameof(Amount));
    public static string Currency => Get(nameof(Currency));
    public static string Receiver => Get(nameof(Receiver));
    public static string ReportKind => Get(nameof(ReportKind));
    public static string Prepare => Get(nameof(Prepare));
    public static string Summary => Get(nameof(Summary));
    public static string RowCount => Get(nameof(RowCount));
    public static string Output => Get(nameof(Output));
    public static string Revision => Get(nameof(Revision));
    public static string BindingVersion => Get(nameof(BindingVersion));
    public static string Advanced => Get(nameof(Advanced));
    public static string Refresh => Get(nameof(Refresh));
    public static string LoadRevision => Get(nameof(LoadRevision));
    public static string ManualOnly => Get(nameof(ManualOnly));
    public static string MessageText => Get(nameof(MessageText));
    public static string File => Get(nameof(File));
    public static string ChooseFile => Get(nameof(ChooseFile));
    public static string ClearFile => Get(nameof(ClearFile));
    public static string FileLimit => Get(nameof(FileLimit));
    public static string Sticker => Get(nameof(Sticker));
    public static string Contact => Get(nameof(Contact));
    public static string ContactName => Get(nameof(ContactName));
    public static string ContactNumber => Get(nameof(ContactNumber));
    public static string Welcome => Get(nameof(Welcome));
    public static string ReviewTitle => Get(nameof(ReviewTitle));
    public static string ReviewHint => Get(nameof(ReviewHint));
    public static string InputNotice => Get(nameof(InputNotice));
    public static string Review => Get(nameof(Review));
    public static string Queue => Get(nameof(Queue));
    public static string Retry => Get(nameof(Retry));
    public static string Edit => Get(nameof(Edit));
    public static string Outbox => Get(nameof(Outbox));
    public static string Another => Get(nameof(Another));
    public static string Close => Get(nameof(Close));
    public static string Result => Get(nameof(Result));
    public static string Replay => Get(nameof(Replay));
    public static string Unknown => Get(nameof(Unknown));
    public static string Abandon => Get(nameof(Abandon));
    /// <summary>
    /// ComposeReviewView uses this as the caption of its abandon confirmation dialog.
    /// </summary>
    public static string AbandonTitle => Get(nameof(AbandonTitle));
    /// <summary>
    /// ComposeReviewView uses this as the body of the Yes/No abandon confirmation. Only a Yes
    /// answer lets the abandon command run.
    /// </summary>
    public static string AbandonWarning => Get(nameof(AbandonWarning));
    public static string Denied => Get(nameof(Denied));
    public static string QueueUnavailable => Get(nameof(QueueUnavailable));
    public static string PrepareFirst => Get(nameof(PrepareFirst));
    public static string GenericInputs => Get(nameof(GenericInputs));
    public static string Yes => Get(nameof(Yes));
    public static string No => Get(nameof(No));
    public static string Value => Get(nameof(Value));
    public static string Field => Get(nameof(Field));
    public static string TextAndFile => Get(nameof(TextAndFile));
    public static string CurrentMonth => Get(nameof(CurrentMonth));
    public static string PreviousMonth => Get(nameof(PreviousMonth));
    public static string IncludeField => Get(nameof(IncludeField));
    public static string NullValue => Get(nameof(NullValue));
    public static string AddRow => Get(nameof(AddRow));
    public static string RemoveRow => Get(nameof(RemoveRow));
    public static string AccountSearch => Get(nameof(AccountSearch));
    public static string Sender => Get(nameof(Sender));
    public static string RevisionIdentity => Get(nameof(RevisionIdentity));
    public static string PlainNotice => Get(nameof(PlainNotice));
    public static string Recipients => Get(nameof(Recipients));
    public static string ExcelHint => Get(nameof(ExcelHint));
    public static string ExcelTitle => Get(nameof(ExcelTitle));
    public static string Inputs => Get(nameof(Inputs));
    public static string ManualValues => Get(nameof(ManualValues));
    public static string New => Get(nameof(New));
    public static string Reference => Get(nameof(Reference));
    public static string Technical => Get(nameof(Technical));
    public static string AccountAppliedByType => Get(nameof(AccountAppliedByType));
}
