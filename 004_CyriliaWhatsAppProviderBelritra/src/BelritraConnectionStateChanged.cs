/*
 * Event argument with the new realtime connection state and an optional error.
 */
namespace Cyrilia.WhatsApp.Provider.Belritra;

public sealed record BelritraConnectionStateChanged(BelritraConnectionState State, Exception? Error = null);
