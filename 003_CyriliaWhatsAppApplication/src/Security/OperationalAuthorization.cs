/*
 * Turns a snapshot of the signed-in user's role and license state into allow or deny decisions for
 * each operation. OperationalAuthorizationPolicy keeps the current OperationalAccessState behind a
 * lock. Update replaces that state and raises Changed only when the new state really differs.
 * Authorize reads one snapshot and applies its checks in a fixed order: sign-in, operations that
 * are always allowed, the worker-service administrator check, the license, the administrator role
 * and then the licensed feature. A denial carries a reason code, an Arabic message and a suggested
 * action.
 */
namespace Cyrilia.WhatsApp.Application.Security;

public sealed record OperationalAccessState(
    bool IsAuthenticated,
    ApplicationUserRole Role,
    bool OperationalLicenseAllowed,
    string LicenseState,
    string LicenseMessage,
    IReadOnlyCollection<string> LicensedFeatures)
{
    /// <summary>
    /// A "*" entry grants every feature. Matching ignores case, so "coremessaging" satisfies
    /// "CoreMessaging".
    /// </summary>
    public bool HasFeature(string feature) =>
        LicensedFeatures.Contains("*", StringComparer.OrdinalIgnoreCase) ||
        LicensedFeatures.Contains(feature, StringComparer.OrdinalIgnoreCase);
}

public sealed record OperationalAuthorizationDecision(
    bool Allowed,
    string ReasonCode,
    string UserMessage,
    string SuggestedAction)
{
    /// <summary>
    /// An allowed decision shows only its message. A denial appends the suggested action and the
    /// reason code in Arabic text.
    /// </summary>
    public string ToDisplayText()
    {
        if (Allowed)
        {
            return UserMessage;
        }

        return $"{UserMessage} الإجراء المقترح: {SuggestedAction} رمز الحالة: {ReasonCode}.";
    }
}

public sealed class OperationalAuthorizationPolicy : IOperationalAuthorizationPolicy
{
    /// <summary>
    /// Guards both the Current getter and the compare-and-replace in Update, so the two never
    /// interleave.
    /// </summary>
    private readonly object _gate = new();
    private OperationalAccessState _current;

    public OperationalAuthorizationPolicy(OperationalAccessState initial) => _current = initial;

    public OperationalAccessState Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public event EventHandler? Changed;

    public void Update(OperationalAccessState next)
    {
        lock (_gate)
        {
            // Record equality compares LicensedFeatures by reference, so a rebuilt list with the
            // same names would count as a change. The second clause treats the states as equal
            // when the features match, ignoring case and order, and every other field is equal.
            if (_current == next ||
                (SameFeatures(_current.LicensedFeatures, next.LicensedFeatures) &&
                 _current with { LicensedFeatures = next.LicensedFeatures } == next))
            {
                return;
            }

            _current = next;
        }

        // Raised after the lock is released, so handlers that read Current or call Update do not
        // run while _gate is held.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public OperationalAuthorizationDecision Authorize(OperationalOperation operation)
    {
        // One snapshot is taken so every check below sees the same state, even if Update runs
        // meanwhile.
        var state = Current;
        if (!state.IsAuthenticated)
        {
            return Denied("AUTHENTICATION_REQUIRED", "يلزم تسجيل الدخول قبل تنفيذ هذه العملية.", "سجّل الدخول ثم أعد المحاولة.");
        }

        // These need only sign-in, so they stay reachable when the license blocks other use.
        if (operation is OperationalOperation.Diagnostics or OperationalOperation.SecurityUpdate)
        {
            return Permit();
        }

        // Checked before the license, so an administrator can manage the worker service even when
        // the license blocks operational use.
        if (operation is OperationalOperation.ManageWorkerService)
        {
            return state.Role == ApplicationUserRole.Administrator
                ? Permit()
                : Denied("ADMINISTRATOR_REQUIRED", "إدارة خدمة Worker متاحة للمسؤول فقط.", "استخدم حسابًا إداريًا معتمدًا.");
        }

        if (!state.OperationalLicenseAllowed)
        {
            return Denied(
                "LICENSE_OPERATIONAL_USE_BLOCKED",
                "العملية غير متاحة لأن حالة ترخيص المنتج هي " + state.LicenseState + ".",
                "افتح الإعدادات والتشخيص لمراجعة سبب الترخيص أو ثبّت ترخيصًا صالحًا.");
        }

        // For example, a non-administrator with a valid license asking for SendMessages gets
        // ADMINISTRATOR_REQUIRED, and the feature check is never reached.
        if (RequiresAdministrator(operation) && state.Role != ApplicationUserRole.Administrator)
        {
            return Denied(
                "ADMINISTRATOR_REQUIRED",
                "الحساب مسجل الدخول لكنه غير مخول لتنفيذ عملية إدارية.",
                "استخدم حسابًا إداريًا معتمدًا أو راجع مسؤول النظام.");
        }

        // Null means no feature is required. ManageAccounts maps to null, so only the
        // administrator check applies to it, while ViewOutboundMessages needs "CoreMessaging".
        var feature = RequiredFeature(operation);
        if (feature is not null && !state.HasFeature(feature))
        {
            return Denied(
                "FEATURE_NOT_LICENSED",
                "الميزة المطلوبة (" + feature + ") غير موجودة في ترخيص المنتج.",
                "راجع تفاصيل الترخيص أو تواصل مع مسؤول النظام.");
        }

        return Permit();
    }

    private static bool RequiresAdministrator(OperationalOperation operation) => operation is
        OperationalOperation.ManageAccounts or
        OperationalOperation.SendMessages or
        OperationalOperation.ManageTemplates or
        OperationalOperation.ManageAutoReply or
        OperationalOperation.ManageGroups or
        OperationalOperation.ManageScheduler or
        OperationalOperation.ManageDocuments or
        OperationalOperation.ManageProvider or
        OperationalOperation.ManagePublishedExchangeRates;

    private static string? RequiredFeature(OperationalOperation operation) => operation switch
    {
        OperationalOperation.ViewOutboundMessages or OperationalOperation.SendMessages
            or OperationalOperation.ManageTemplates or OperationalOperation.ManageDocuments
            or OperationalOperation.ManageProvider or OperationalOperation.ManagePublishedExchangeRates
            => "CoreMessaging",
        OperationalOperation.ViewIncomingMessages or OperationalOperation.ManageAutoReply
            or OperationalOperation.ManageGroups => "AutoReply",
        OperationalOperation.ManageScheduler => "Scheduler",
        _ => null
    };

    private static OperationalAuthorizationDecision Permit() =>
        new(true, "OPERATION_ALLOWED", "العملية مسموحة.", string.Empty);

    private static OperationalAuthorizationDecision Denied(string reasonCode, string message, string action) =>
        new(false, reasonCode, message, action);

    /// <summary>
    /// A count check plus a case-insensitive containment test, so order does not matter.
    /// </summary>
    private static bool SameFeatures(IReadOnlyCollection<string> left, IReadOnlyCollection<string> right) =>
        left.Count == right.Count && left.All(feature => right.Contains(feature, StringComparer.OrdinalIgnoreCase));
}
