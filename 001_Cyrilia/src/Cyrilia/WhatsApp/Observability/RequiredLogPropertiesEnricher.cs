/*
 * Adds standard context properties to each log event, never replacing one that is already present.
 * The correlation id is the ambient Trace activity id when one is set, otherwise the session id
 * given to the constructor. OperationName copies the SourceContext string, so SourceContext has to
 * be added first. A missing EventId is derived from the message template text with a fixed hash,
 * so the same template gets the same id in every process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Cyrilia.WhatsApp.Compatibility;
using Serilog.Core;
using Serilog.Events;

namespace Cyrilia.WhatsApp.Observability;

internal sealed class RequiredLogPropertiesEnricher : ILogEventEnricher
{
    private readonly string _applicationName;
    private readonly string _applicationVersion;
    private readonly string _sessionCorrelationId;

    public RequiredLogPropertiesEnricher(string applicationName, string applicationVersion, string sessionCorrelationId)
    {
        _applicationName = applicationName;
        _applicationVersion = applicationVersion;
        _sessionCorrelationId = sessionCorrelationId;
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        AddIfMissing(logEvent, propertyFactory.CreateProperty("UtcTimestamp", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
        AddIfMissing(logEvent, propertyFactory.CreateProperty("Application", _applicationName));
        AddIfMissing(logEvent, propertyFactory.CreateProperty("ApplicationVersion", _applicationVersion));
        AddIfMissing(logEvent, propertyFactory.CreateProperty("ProcessId", RuntimeCompat.CurrentProcessId));
        AddIfMissing(logEvent, propertyFactory.CreateProperty("SourceContext", _applicationName));

        // The "N" format gives 32 hex digits with no hyphens.
        var correlationId = Trace.CorrelationManager.ActivityId == Guid.Empty
            ? _sessionCorrelationId
            : Trace.CorrelationManager.ActivityId.ToString("N");
        AddIfMissing(logEvent, propertyFactory.CreateProperty("CorrelationId", correlationId));

        var operationName = ScalarText(logEvent, "SourceContext") ?? _applicationName;
        AddIfMissing(logEvent, propertyFactory.CreateProperty("OperationName", operationName));

        if (!logEvent.Properties.ContainsKey("EventId"))
        {
            AddIfMissing(logEvent, propertyFactory.CreateProperty("EventId", StableEventId(logEvent.MessageTemplate.Text)));
        }
    }

    private static void AddIfMissing(LogEvent logEvent, LogEventProperty property)
    {
        logEvent.AddPropertyIfAbsent(property);
    }

    private static string? ScalarText(LogEvent logEvent, string name)
    {
        return logEvent.Properties.TryGetValue(name, out var value)
            && value is ScalarValue scalar
            && scalar.Value is string text
            ? text
            : null;
    }

    /// <summary>
    /// 32-bit FNV-1a over the template's UTF-16 code units, using the standard offset basis and
    /// prime. Unlike string.GetHashCode, its result does not vary from one process to another.
    /// </summary>
    private static int StableEventId(string messageTemplate)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (var ch in messageTemplate)
            {
                hash ^= ch;
                hash *= 16777619;
            }

            // Masking the top bit keeps the id a non-negative int.
            return (int)(hash & 0x7FFFFFFF);
        }
    }
}
