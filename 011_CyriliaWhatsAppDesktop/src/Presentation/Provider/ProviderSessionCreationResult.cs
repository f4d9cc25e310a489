/*
 * Immutable result that pairs a session creation state with an optional session id, which defaults
 * to null.
 */
using System;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

public sealed record ProviderSessionCreationResult(
    ProviderSessionCreationState State,
    Guid? SessionId = null);
