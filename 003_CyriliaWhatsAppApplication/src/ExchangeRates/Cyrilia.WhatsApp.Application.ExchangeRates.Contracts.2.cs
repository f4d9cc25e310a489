/*
 * Exception with a fixed, parameterless message code signalling that source exchange-rate results
 * exceeded a limit.
 */
using System;

namespace Cyrilia.WhatsApp.Application.ExchangeRates;

public sealed class SourceExchangeRateLimitException : Exception
{
    public SourceExchangeRateLimitException()
        : base("SOURCE_RATES_RESULT_LIMIT_EXCEEDED") { }
}
