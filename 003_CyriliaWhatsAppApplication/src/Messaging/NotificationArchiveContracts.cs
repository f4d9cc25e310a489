
/*
 * Template delivery outcomes and the kinds of producer that create templates; both start at 0,
 * Waiting and TypeDefault, as the default.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

public enum TemplateDeliveryDisposition
{
    Waiting = 0,
    Sent = 1,
    Failed = 2,
    NeedsAttention = 3
}

public enum TemplateProducerKind : byte
{
    TypeDefault = 0,
    AccountOperation = 1,
    GroupRule = 2,
    ScheduledJob = 3,
    AutoReplyCommand = 4,
    DailyEntryRule = 5
}
