/*
 * Immutable record of draft field values; record value equality lets two snapshots be compared
 * field by field.
 */
using System;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

internal sealed record ProviderDraftSnapshot(string BaseUrl, bool Enabled, string SessionName, bool Reception, string Operation, string Branch, byte Destination, string Priority, Guid? Target);
