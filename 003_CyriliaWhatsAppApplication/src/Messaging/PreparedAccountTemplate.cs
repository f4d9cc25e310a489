/*
 * Immutable record of an account's id, name, summary and row count, plus its prepared delivery.
 */
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record PreparedAccountTemplate(
    long NotificationAccountId,
    string AccountName,
    string Summary,
    int RowCount,
    PreparedTemplateDelivery Delivery,
    AccountWorkStamp? WorkStamp = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, so logging it prints fixed text instead of the
    /// summary and delivery contents.
    /// </summary>
    public override string ToString() => "PreparedAccountTemplate [content redacted]";
}
