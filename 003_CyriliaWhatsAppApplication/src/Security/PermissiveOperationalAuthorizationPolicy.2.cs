/*
 * Authorization policy that allows everything. One shared instance reports an administrator access
 * state with a wildcard permission. Subscribing to Changed does nothing, so handlers are never
 * raised.
 */
using System;

namespace Cyrilia.WhatsApp.Application.Security;

/// <summary>Compatibility default policy for independently constructed ViewModels.</summary>
public sealed class PermissiveOperationalAuthorizationPolicy : IOperationalAuthorizationPolicy
{
    public static PermissiveOperationalAuthorizationPolicy Instance { get; } = new();
    private PermissiveOperationalAuthorizationPolicy() { }
    public OperationalAccessState Current { get; } = new(true, ApplicationUserRole.Administrator, true, "DevelopmentBypass",
        "Compatibility default for independently constructed ViewModels.", new[] { "*" });
    public event EventHandler? Changed { add { } remove { } }
    /// <summary>
    /// The operation is ignored, and every call returns the same allowed decision and code.
    /// </summary>
    public OperationalAuthorizationDecision Authorize(OperationalOperation operation) =>
        new(true, "OPERATION_ALLOWED", "العملية مسموحة.", string.Empty);
}
