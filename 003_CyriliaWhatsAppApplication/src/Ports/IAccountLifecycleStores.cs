/*
 * Ports that change an account's lifecycle in two steps. PreviewAsync returns a preview, and
 * ApplyAsync takes the same request again with a preview id. The review store reads impact items
 * one page at a time by offset and size, and reads an operation's review settings, which may be
 * null.
 */
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IAccountLifecycleStore
{
    Task<AccountLifecyclePreview> PreviewAsync(AccountLifecycleRequest request, CancellationToken cancellationToken);
    Task<AccountLifecycleResult> ApplyAsync(AccountLifecycleRequest request, Guid previewId, CancellationToken cancellationToken);
}

public interface IAccountOperationLifecycleStore
{
    Task<AccountLifecyclePreview> PreviewAsync(AccountOperationRequest request, CancellationToken cancellationToken);
    Task<AccountLifecycleResult> ApplyAsync(AccountOperationRequest request, Guid previewId, CancellationToken cancellationToken);
}

public interface IAccountLifecycleReviewStore
{
    Task<IReadOnlyList<AccountImpactItem>> ReadPageAsync(long accountId, long? operationId, int offset, int pageSize, CancellationToken cancellationToken);
    Task<AccountOperationReviewSettings?> ReadOperationSettingsAsync(long accountId, long operationId, CancellationToken cancellationToken);
}
