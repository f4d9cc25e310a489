/*
 * Immutable pairing of a recipient kind with its address, compared by value.
 */
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record ResolvedMessageDestination(RecipientType RecipientType, string RecipientAddress);
