using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Bounded source-first lookup. Providers must prove the authenticated handover party/condition;
/// ordinary same-account history and local copies are never evidence.</summary>
public interface ILastAccountActivitySourceReader
{
    /// <summary>
    /// Source-first lookup of the last outgoing transfer for the account.
    /// </summary>
    Task<LastTransferActivity>
        ReadLastOutgoingTransferAsync(
            ExchangeSchemaCompatibility compatibility,
            long exchangeAccountId,
            CancellationToken cancellationToken);

    /// <summary>
    /// Source-first lookup of the last incoming transfer for the account.
    /// </summary>
    Task<LastTransferActivity>
        ReadLastIncomingTransferAsync(
            ExchangeSchemaCompatibility compatibility,
            long exchangeAccountId,
            CancellationToken cancellationToken);

    /// <summary>Reads only post-takeover write activity that the authenticated source attributes to the
    /// current opener.  Providers must exclude audited open/read rows and all pre-handover history.</summary>
    Task<LastAccountEntryActivity>
        ReadLastEntryAsync(
            ExchangeSchemaCompatibility compatibility,
            long exchangeAccountId,
            CancellationToken cancellationToken);
}
