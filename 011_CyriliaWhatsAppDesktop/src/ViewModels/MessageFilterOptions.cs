/*
 * Pairs attention filter values and optional outbound-state filter values with display labels for
 * selection lists.
 */
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Domain.Messaging;

public sealed record MessageAttentionFilterOption(MessageAttentionFilter Value, string Label);

public sealed record MessageStateFilterOption(OutboundMessageState? Value, string Label);
