/*
 * Two immutable records: one holds the inputs for rendering a transfer attachment, the other the
 * rendered file with its name and content hash.
 */
using Cyrilia.WhatsApp.Application.Rendering;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record TransferAttachmentRenderContext(
    long OutboundMessageId,
    long DocumentTemplateVersionId,
    TransferGenerationSnapshot? Snapshot,
    string CompanyName,
    bool IncludeBalance,
    RenderOutputFormat RenderFormat);

public sealed record TransferAttachmentCompletion(
    long OutboundMessageId,
    long DocumentTemplateVersionId,
    string FileName,
    RenderedDocument RenderedDocument,
    byte[] ContentHash);
