using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Reads the source boundary an account operation starts after.
/// </summary>
public interface IAccountOperationActivationSource
{
    Task<AccountOperationBoundary> ReadBoundaryAsync(
        AccountBindingStamp binding,
        string operationCode,
        CancellationToken cancellationToken);
}
