/*
 * Result record pairing a success flag with an optional id and error code, both null unless given.
 */
#nullable enable

namespace Cyrilia.WhatsApp.Application.ExchangeRates;

public sealed record PublishedExchangeRateMutation(
    bool Succeeded,
    long? Id = null,
    string? ErrorCode = null);
