/*
 * An ArgumentException subtype carrying only a message, so handlers written for ArgumentException
 * also catch it.
 */
#nullable enable

using System;

namespace Cyrilia.WhatsApp.Application.ExchangeRates;

public sealed class PublishedRateValidationException : ArgumentException
{
    public PublishedRateValidationException(string message)
        : base(message)
    {
    }
}
