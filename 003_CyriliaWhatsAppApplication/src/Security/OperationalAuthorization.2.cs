/*
 * Declares the vocabulary for gating operator actions: the operations that can be checked, user
 * roles, a policy that rules on an operation against its current access state and raises Changed
 * when that state moves, the string reason codes, and a contract for protecting secret bytes.
 */
namespace Cyrilia.WhatsApp.Application.Security;

/// <summary>
/// No explicit values, so numbers follow declaration order from 0; inserting a member mid-list
/// renumbers every later one, which matters wherever these values are stored.
/// </summary>
public enum OperationalOperation : byte
{
    Diagnostics,
    SecurityUpdate,
    ViewAccounts,
    ManageAccounts,
    ViewOutboundMessages,
    SendMessages,
    ViewIncomingMessages,
    ManageTemplates,
    ManageAutoReply,
    ManageGroups,
    ManageScheduler,
    ManageDocuments,
    ManageProvider,
    ViewSourceExchangeRates,
    ManagePublishedExchangeRates,
    ManageWorkerService
}

public enum ApplicationUserRole : byte
{
    None,
    Operator,
    Administrator
}

public interface IOperationalAuthorizationPolicy
{
    OperationalAccessState Current { get; }
    event EventHandler? Changed;
    OperationalAuthorizationDecision Authorize(OperationalOperation operation);
}

/// <summary>
/// These are const strings, so their values are copied into calling assemblies when they compile.
/// </summary>
public static class OperationalAuthorizationReasonCodes
{
    public const string Allowed = "OPERATION_ALLOWED";
    public const string AuthenticationRequired = "AUTHENTICATION_REQUIRED";
    public const string AdministratorRequired = "ADMINISTRATOR_REQUIRED";
    public const string LicenseOperationalUseBlocked = "LICENSE_OPERATIONAL_USE_BLOCKED";
    public const string FeatureNotLicensed = "FEATURE_NOT_LICENSED";
}

/// <summary>
/// Both methods take spans and hand back byte arrays.
/// </summary>
public interface ISecretProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(ReadOnlySpan<byte> protectedData);
}
