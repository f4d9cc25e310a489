/*
 * Gives the localized report texts as static properties. Each property passes its own name as the
 * key to Get. Get asks one shared ResourceManager for that key under the current UI culture. No
 * value is cached, so a change of UI culture shows on the next read. A key found in no culture
 * makes the getter throw MissingManifestResourceException naming the key, rather than return null.
 */
using System.Globalization;
using System.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Reports;

/// <summary>Reads the localized report texts for the current UI culture.</summary>
public static class ReportsText
{
    /// <summary>
    /// The base name must match the namespace-qualified name of the embedded resources in this
    /// assembly. A mismatch does not fail here but on the first lookup, when GetString throws
    /// MissingManifestResourceException.
    /// </summary>
    private static readonly ResourceManager Resources =
        new("Cyrilia.WhatsApp.Desktop.Presentation.Reports.ReportsStrings", typeof(ReportsText).Assembly);

    /// <summary>
    /// The culture is passed explicitly, so the lookup follows CurrentUICulture and falls back
    /// through parent cultures to the neutral resources. GetString returns null only when the key
    /// exists nowhere. The ?? turns that null into an exception.
    /// </summary>
    private static string Get(string key) => Resources.GetString(key, CultureInfo.CurrentUICulture) ??
                                             throw new MissingManifestResourceException("Missing report text: " + key);

    /// <summary>
    /// nameof ties each key to its property name. Renaming a property therefore also changes the
    /// key it looks up, and the resource entry must be renamed to match.
    /// </summary>
    public static string Title => Get(nameof(Title));
    public static string Subtitle => Get(nameof(Subtitle));
    public static string From => Get(nameof(From));
    public static string To => Get(nameof(To));
    public static string State => Get(nameof(State));
    public static string Search => Get(nameof(Search));
    public static string SearchHint => Get(nameof(SearchHint));
    public static string Limit => Get(nameof(Limit));
    public static string Apply => Get(nameof(Apply));
    public static string PendingChanges => Get(nameof(PendingChanges));
    public static string AllStates => Get(nameof(AllStates));
    public static string NotApplied => Get(nameof(NotApplied));
    public static string NoSearch => Get(nameof(NoSearch));
    public static string DatesRequired => Get(nameof(DatesRequired));
    public static string DateOrder => Get(nameof(DateOrder));
    public static string RangeLimit => Get(nameof(RangeLimit));
    public static string DateOverflow => Get(nameof(DateOverflow));
    public static string RowsLimit => Get(nameof(RowsLimit));
    /// <summary>
    /// Format texts come back raw, like every other text here. Filling in any placeholders is left
    /// to the caller.
    /// </summary>
    public static string AppliedFormat => Get(nameof(AppliedFormat));
    public static string LoadFailed => Get(nameof(LoadFailed));
    public static string RetryAdvice => Get(nameof(RetryAdvice));
    public static string ActivityFormat => Get(nameof(ActivityFormat));
    public static string ResultsFormat => Get(nameof(ResultsFormat));
    public static string RatioFiltered => Get(nameof(RatioFiltered));
    public static string RatioEmpty => Get(nameof(RatioEmpty));
    public static string Summary => Get(nameof(Summary));
    public static string Timeline => Get(nameof(Timeline));
    public static string Operations => Get(nameof(Operations));
    public static string Accounts => Get(nameof(Accounts));
    public static string Errors => Get(nameof(Errors));
    public static string Results => Get(nameof(Results));
    public static string Today => Get(nameof(Today));
    public static string SevenDays => Get(nameof(SevenDays));
    public static string ThirtyDays => Get(nameof(ThirtyDays));
    public static string ClearSearch => Get(nameof(ClearSearch));
    /// <summary>
    /// The state and basis texts below are plain lookups. Nothing here connects them to state
    /// values.
    /// </summary>
    public static string Created => Get(nameof(Created));
    public static string Sent => Get(nameof(Sent));
    public static string Failed => Get(nameof(Failed));
    public static string DeadLetter => Get(nameof(DeadLetter));
    public static string Pending => Get(nameof(Pending));
    public static string Retry => Get(nameof(Retry));
    public static string Cancelled => Get(nameof(Cancelled));
    public static string Awaiting => Get(nameof(Awaiting));
    public static string Attention => Get(nameof(Attention));
    public static string CreatedBasis => Get(nameof(CreatedBasis));
    public static string SentBasis => Get(nameof(SentBasis));
    public static string ChangedBasis => Get(nameof(ChangedBasis));
    public static string PendingBasis => Get(nameof(PendingBasis));
    public static string RatioTitle => Get(nameof(RatioTitle));
    public static string RatioNote => Get(nameof(RatioNote));
    public static string Activity => Get(nameof(Activity));
    public static string ActivityNote => Get(nameof(ActivityNote));
    public static string TimeNote => Get(nameof(TimeNote));
    public static string ShowSeries => Get(nameof(ShowSeries));
    public static string Day => Get(nameof(Day));
    public static string BreakdownNote => Get(nameof(BreakdownNote));
    public static string Operation => Get(nameof(Operation));
    public static string Account => Get(nameof(Account));
    public static string Total => Get(nameof(Total));
    public static string ErrorCode => Get(nameof(ErrorCode));
    public static string Occurrences => Get(nameof(Occurrences));
    public static string ErrorNote => Get(nameof(ErrorNote));
    public static string ErrorDescription => Get(nameof(ErrorDescription));
    /// <summary>
    /// ReportErrorDescriptionConverter picks between UnknownError and ProviderTimeout. The code
    /// PROVIDER_TIMEOUT gets ProviderTimeout, and any other value, including null or a non-string,
    /// gets UnknownError.
    /// </summary>
    public static string UnknownError => Get(nameof(UnknownError));
    public static string ProviderTimeout => Get(nameof(ProviderTimeout));
    public static string NoErrors => Get(nameof(NoErrors));
    public static string ResultsNote => Get(nameof(ResultsNote));
    public static string ExportNote => Get(nameof(ExportNote));
    public static string Id => Get(nameof(Id));
    public static string CreatedAt => Get(nameof(CreatedAt));
    public static string SentAt => Get(nameof(SentAt));
    public static string EventAt => Get(nameof(EventAt));
    public static string ChangedAt => Get(nameof(ChangedAt));
    public static string Recipient => Get(nameof(Recipient));
    public static string Attempts => Get(nameof(Attempts));
    public static string LastError => Get(nameof(LastError));
    public static string OpenDetails => Get(nameof(OpenDetails));
    public static string CloseDetails => Get(nameof(CloseDetails));
    public static string DetailsTitle => Get(nameof(DetailsTitle));
    public static string DetailsNote => Get(nameof(DetailsNote));
    public static string DetailsDenied => Get(nameof(DetailsDenied));
    public static string MessageUnavailable => Get(nameof(MessageUnavailable));
    public static string DetailsFailed => Get(nameof(DetailsFailed));
    public static string RequestAccount => Get(nameof(RequestAccount));
    public static string OriginalAccountNumber => Get(nameof(OriginalAccountNumber));
    public static string MessageText => Get(nameof(MessageText));
    public static string StateReason => Get(nameof(StateReason));
    /// <summary>
    /// A new text needs both a property here and a resource entry of the same name. Without the
    /// entry, reading the property throws.
    /// </summary>
    public static string NoRows => Get(nameof(NoRows));
}
