/*
 * Builds a Serilog LogEvent from a message template and properties, formats it with
 * RedactingJsonFormatter into a string, and parses that text back as JSON. The rendered message is
 * read from "@m" and each property from its own name, so both the message and the raw property
 * values are checked for masking.
 */
using System.Text.Json;
using Cyrilia.WhatsApp.Observability;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Base;

public class RedactingJsonFormatterTests
{
    private static JsonElement Format(string template, params LogEventProperty[] properties)
    {
        // The template is parsed here, so "@m" is rendered from these properties after redaction.
        var logEvent = new LogEvent(DateTimeOffset.UtcNow, LogEventLevel.Information, null,
            new MessageTemplateParser().Parse(template), properties);
        var writer = new StringWriter();
        new RedactingJsonFormatter().Format(logEvent, writer);
        return JsonDocument.Parse(writer.ToString()).RootElement;
    }

    [Fact]
    public void Secrets_personal_data_and_content_are_masked()
    {
        var json = Format("Sent {Text} to {Recipient} with {AccessToken} via {Note}",
            new LogEventProperty("Text", new ScalarValue("your balance is 10")),
            new LogEventProperty("Recipient", new ScalarValue("+967771234567")),
            new LogEventProperty("AccessToken", new ScalarValue("abc")),
            new LogEventProperty("Note", new ScalarValue("call +967 771 234 567 or a@b.com, Password=hunter2")));

        // The rendered message must leak neither the message text, nor any digits of the recipient
        // number, nor an e-mail address or a Password= value embedded in free text.
        var rendered = json.GetProperty("@m").GetString()!;
        Assert.DoesNotContain("balance", rendered);
        Assert.DoesNotContain("771", rendered);
        Assert.DoesNotContain("a@b.com", rendered);
        Assert.DoesNotContain("hunter2", rendered);
        // Message content and secrets get different markers, so a reader of the log can tell which
        // kind of value was hidden.
        Assert.Equal("[CONTENT REDACTED]", json.GetProperty("Text").GetString());
        Assert.Equal("[REDACTED]", json.GetProperty("AccessToken").GetString());
    }

    [Fact]
    public void Plain_values_pass_through()
    {
        // A numeric property stays a JSON number and renders unquoted in the message, e.g. Count 3
        // gives "Batch 3 done".
        var json = Format("Batch {Count} done", new LogEventProperty("Count", new ScalarValue(3)));
        Assert.Equal(3, json.GetProperty("Count").GetInt32());
        Assert.Equal("Batch 3 done", json.GetProperty("@m").GetString());
    }
}
