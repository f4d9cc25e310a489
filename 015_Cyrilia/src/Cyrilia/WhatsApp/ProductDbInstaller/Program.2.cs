/*
 * Defines the installer's exception types and run modes; a safety exception carries a reason code
 * that defaults to CONFIGURATION_REQUIRED when none is given.
 */
namespace Cyrilia.WhatsApp.ProductDbInstaller;

internal sealed class InstallerUsageException : Exception {
    public InstallerUsageException(string message) : base(message) { } }

internal sealed class InstallerSafetyException : Exception
{
    public InstallerSafetyException(string message, string reasonCode = "CONFIGURATION_REQUIRED") : base(message) => ReasonCode = reasonCode;
    public string ReasonCode { get; }
}

internal enum InstallerMode { Help, Plan, Prepare, Initialize }
