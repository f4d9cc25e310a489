/*
 * Shows provider sign-in for an account snapshot, returning a boolean; the call takes a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Provider;

namespace Cyrilia.WhatsApp.Desktop.Services;

public interface IProviderSignInDialog
{
    Task<bool> ShowAsync(ProviderManagementSnapshot account, CancellationToken cancellationToken);
}
