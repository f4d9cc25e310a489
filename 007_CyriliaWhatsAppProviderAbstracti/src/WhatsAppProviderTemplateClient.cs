/*
 * Template client contract: page through templates, fetch a revision by template and revision IDs,
 * submit a frozen send request, then poll its status by request ID.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>
    /// Starts at 1, so 0 names no output type.
    /// </summary>
    public enum ProviderTemplateOutputType
    {
        Text = 1,
        Image = 2,
        Pdf = 3,
    }

    public interface IProviderTemplateClient
    {
        /// <summary>
        /// Offset paging: skip items are passed over and at most max are requested.
        /// </summary>
        Task<ProviderTemplatePage> ListAsync(
            int skip, int max, CancellationToken ct);

        Task<ProviderTemplateRevision> GetRevisionAsync(
            Guid templateId, Guid revisionId, CancellationToken ct);

        Task<TemplateSubmitResult> SubmitAsync(
            FrozenTemplateSendRequest request, CancellationToken ct);

        Task<TemplateStatusResult> GetStatusAsync(
            Guid requestId, CancellationToken ct);
    }
}
