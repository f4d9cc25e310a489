/*
 * Signals a changed daily entry policy, with a fixed message code.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed class DailyEntryPolicyChangedException : InvalidOperationException
{
    public DailyEntryPolicyChangedException() : base("DailyEntryPolicyChanged") { }
}
