using System.Security.Cryptography;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Security;

/// <summary>
/// Protects secrets with Windows DPAPI for the local machine, so the Worker service and the Desktop
/// can both read them. Off Windows, ProtectedData throws PlatformNotSupportedException.
/// </summary>
public sealed class WindowsDpapiMachineSecretProtector : ISecretProtector
{
    public byte[] Protect(ReadOnlySpan<byte> plaintext) =>
        ProtectedData.Protect(plaintext.ToArray(), null, DataProtectionScope.LocalMachine);

    public byte[] Unprotect(ReadOnlySpan<byte> protectedData) =>
        ProtectedData.Unprotect(protectedData.ToArray(), null, DataProtectionScope.LocalMachine);
}
