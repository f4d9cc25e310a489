/*
 * Keeps the current access state behind a lock and decides whether an operation may run. Update
 * replaces that state and raises Changed. Authorize reads one snapshot and applies checks in a
 * fixed order: sign-in, the always-open views, the license state, the administrator role, and then
 * the licensed feature. The first check that fails returns a denial with a reason code, an Arabic
 * message and a suggested action.
 */
namespace Cyrilia.WhatsApp.Application.Security;

/// <summary>
/// Authoritative, in-memory authorization policy. The capability grants come
/// from the active signed license. Operator permissions refine access inside
/// those grants; paid feature authority is never a matrix cell.
/// </summary>
public sealed class OperationalAuthorizationPolicy : IOperationalAuthorizationPolicy
{
    OperationalAccessState _current;
    /// <summary>
    /// Guards reads and writes of _current, so Current and Update never see a half-made swap.
    /// </summary>
    readonly object _gate = new();

    public OperationalAuthorizationPolicy(OperationalAccessState initial)
    {
        _current = initial;
    }

    public OperationalAccessState Current
    {
        get { lock (_gate) { return _current; } }
    }

    public event EventHandler? Changed;

    public void Update(OperationalAccessState next)
    {
        lock (_gate)
        {
            // Feature lists are compared by content, ignoring case and order. A new state whose
            // only difference is ["CoreMessaging"] versus ["coremessaging"] is treated as
            // unchanged and raises no Changed event.
            if (_current == next
                || SameFeatures(_current.LicensedFeatures, next.LicensedFeatures)
                    && _current with { LicensedFeatures = next.LicensedFeatures } == next)
                return;
            _current = next;
        }
        // Raised after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public OperationalAuthorizationDecision Authorize(OperationalOperation operation)
    {
        // Every check below uses this one snapshot, even if Update runs at the same time.
        var state = Current;
        if (!state.IsAuthenticated)
            return Denied(
                "AUTHENTICATION_REQUIRED",
                "يلزم تسجيل الدخول قبل تنفيذ هذه العملية.",
                "سجّل الدخول ثم أعد المحاولة.");

        switch (operation)
        {
            // Orientation and read-only status must remain reachable for
            // every signed-in user.
            case OperationalOperation.ViewHome:
            case OperationalOperation.ViewReadOnlyStatus:
                return Permit();
        }

        // Runs before the role check, so a blocked license is reported ahead of a missing role.
        if (!state.OperationalLicenseAllowed)
            return Denied(
                "LICENSE_OPERATIONAL_USE_BLOCKED",
                "العملية غير متاحة لأن حالة ترخيص المنتج هي " + state.LicenseState + ".",
                "افتح الإعدادات والتشخيص لمراجعة سبب الترخيص أو ثبّت ترخيصًا صالحًا.");

        if (RequiresAdministrator(operation) && state.Role != ApplicationUserRole.Administrator)
            return Denied(
                "ADMINISTRATOR_REQUIRED",
                "الحساب مسجل الدخول لكنه غير مخول لتنفيذ عملية إدارية.",
                "استخدم حسابًا إداريًا معتمدًا أو راجع مسؤول النظام.");

        // For example, an administrator with a usable license but without "Scheduler" is denied
        // ManageScheduler with FEATURE_NOT_LICENSED.
        var requiredFeature = RequiredFeature(operation);
        if (requiredFeature is not null && !state.HasFeature(requiredFeature))
            return Denied(
                "FEATURE_NOT_LICENSED",
                "الميزة المطلوبة (" + requiredFeature + ") غير موجودة في ترخيص المنتج.",
                "راجع تفاصيل الترخيص أو تواصل مع مسؤول النظام.");

        return Permit();
    }

    /// <summary>
    /// View operations are not listed here, so a signed-in non-administrator can reach them if the
    /// feature check passes.
    /// </summary>
    static bool RequiresAdministrator(OperationalOperation operation) => operation is
        OperationalOperation.ManageAccounts
        or OperationalOperation.SendMessages
        or OperationalOperation.ManageTemplates
        or OperationalOperation.ManageAutoReply
        or OperationalOperation.ManageGroups
        or OperationalOperation.ManageScheduler
        or OperationalOperation.ManageDocuments
        or OperationalOperation.ManageProvider
        or OperationalOperation.ManagePublishedExchangeRates;

    /// <summary>
    /// Unlisted operations such as ManageAccounts need no feature, so only the earlier checks gate
    /// them.
    /// </summary>
    static string? RequiredFeature(OperationalOperation operation) => operation switch
    {
        OperationalOperation.ViewOutboundMessages
            or OperationalOperation.SendMessages
            or OperationalOperation.ManageTemplates
            or OperationalOperation.ManageDocuments
            or OperationalOperation.ManageProvider
            or OperationalOperation.ManagePublishedExchangeRates => "CoreMessaging",

        OperationalOperation.ViewIncomingMessages
            or OperationalOperation.ManageAutoReply
            or OperationalOperation.ManageGroups => "AutoReply",

        OperationalOperation.ManageScheduler => "Scheduler",

        _ => null
    };

    static OperationalAuthorizationDecision Permit()
        => new(true, "OPERATION_ALLOWED", "العملية مسموحة.", string.Empty);

    static OperationalAuthorizationDecision Denied(string reasonCode, string message, string action)
        => new(false, reasonCode, message, action);

    static bool SameFeatures(
        IReadOnlyCollection<string> left,
        IReadOnlyCollection<string> right)
        => left.Count == right.Count
           && left.All(feature => right.Contains(feature, StringComparer.OrdinalIgnoreCase));
}
