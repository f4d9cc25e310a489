/*
 * Grants every operation and reports a fixed administrator access state. It is a singleton reached
 * through Instance, because the constructor is private.
 */
using System;

namespace Cyrilia.WhatsApp.Application.Security
{
    /// <summary>Compatibility policy used when a ViewModel is constructed independently; it allows every operation.</summary>
    public sealed class PermissiveOperationalAuthorizationPolicy : IOperationalAuthorizationPolicy
    {
        public static PermissiveOperationalAuthorizationPolicy Instance { get; } = new PermissiveOperationalAuthorizationPolicy();
        public OperationalAccessState Current { get; } = new OperationalAccessState(
            true,
            ApplicationUserRole.Administrator,
            true,
            "DevelopmentBypass",
            "Compatibility default for independently constructed ViewModels.",
            new[] { "*" });
        private PermissiveOperationalAuthorizationPolicy() { }
        /// <summary>
        /// The access state never changes, so subscriptions are discarded and Changed never fires.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
        /// <summary>
        /// Each call returns a new allowed decision with code OPERATION_ALLOWED, whatever the
        /// operation.
        /// </summary>
        public OperationalAuthorizationDecision Authorize(OperationalOperation operation) =>
            new OperationalAuthorizationDecision(true, "OPERATION_ALLOWED", "العملية مسموحة.", string.Empty);
    }
}
