/*
 * Holds per-batch tallies of claimed messages and how each claimed one ended.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record DispatchBatchResult(int Claimed, int Sent, int RetryScheduled, int Failed, int DeadLetter, int LeaseLost);
