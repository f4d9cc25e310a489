/*
 * Exercises the gateway provider adapter in three areas: serializing template send requests and
 * refusing malformed ones, mapping incoming webhook payloads into provider messages, and
 * classifying the outcomes of text sends. The send tests run the provider over an HttpClient whose
 * handler is a stub. That stub records the outgoing request and its body and answers with a fixed
 * status and JSON body, while a second stub returns a fixed access token.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Provider.Belritra;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Providers;

public class BelritraProviderTests
{
    /// <summary>
    /// Valid base request holding a session GUID, chat id, template name, revision 2, PDF output, a
    /// variables object and an idempotency key. The refusal tests derive their broken copies from
    /// it with `with`.
    /// </summary>
    private static readonly FrozenTemplateSendRequest Template = new(
        "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "967771234567@c.us", "statement", 2,
        ProviderTemplateOutputType.Pdf, "{\"amount\":1.50}", "key-1");

    [Fact]
    public void Template_request_is_serialized_as_the_gateway_envelope()
    {
        // The variables string is expected to be embedded as a JSON object, not a quoted string,
        // because the amount is read back as a number.
        using var json = JsonDocument.Parse(TemplateRequestSerializer.SerializeUtf8(Template));
        var root = json.RootElement;
        Assert.Equal("967771234567@c.us", root.GetProperty("chatId").GetString());
        Assert.Equal(2, root.GetProperty("templateRevision").GetInt32());
        Assert.Equal("Pdf", root.GetProperty("output").GetString());
        Assert.Equal(1.50m, root.GetProperty("variables").GetProperty("amount").GetDecimal());
        Assert.Equal("key-1", root.GetProperty("idempotencyKey").GetString());
    }

    [Theory]
    [InlineData("emptySession")]
    [InlineData("revision0")]
    [InlineData("spaceInChat")]
    [InlineData("blankName")]
    [InlineData("variablesArray")]
    public void Invalid_template_request_is_refused(string fault)
    {
        // Each case breaks exactly one field: an empty GUID session, revision zero, a space in the
        // chat id, a whitespace name, or variables that are a JSON array instead of an object. The
        // discard arm covers the array case.
        var request = fault switch
        {
            "emptySession" => Template with { SessionId = Guid.Empty.ToString() },
            "revision0" => Template with { TemplateRevision = 0 },
            "spaceInChat" => Template with { ChatId = "967 771" },
            "blankName" => Template with { TemplateName = " " },
            _ => Template with { VariablesJson = "[]" },
        };
        Assert.Throws<ArgumentException>(() => TemplateRequestSerializer.SerializeUtf8(request));
    }

    private const string GroupPayload = """
        {"contractVersion":1,"eventId":"ev-1","waSessionId":" s-1 ","messageId":"m-1","chatId":"120363@g.us",
         "from":"120363@g.us","participant":"967771234567@c.us","body":"hi","replyToMessageId":"m-0",
         "messageTime":"2025-01-02T10:00:00+03:00","media":{"mimeType":"image/png"}}
        """;

    [Fact]
    public void Incoming_group_payload_maps_to_provider_message()
    {
        var source = JsonSerializer.Deserialize<WaMessage>(GroupPayload, BelritraJson.Options)!;
        Assert.Equal("image/png", source.Media!.MimeType);

        Assert.True(BelritraIncomingMessageMapper.TryMap(source, DateTimeOffset.UnixEpoch, out var message, out var reason));
        Assert.Null(reason);
        // The message is expected to be flagged as a group, with the chat and participant user
        // parts taken before the @ and the session trimmed. The time 10:00 at +03:00 becomes 07:00
        // UTC.
        Assert.Equal(new ProviderIncomingMessage("m-1", "120363@g.us", true, "120363@g.us", "120363",
            "967771234567@c.us", "967771234567", "s-1", "hi", "m-0", new DateTime(2025, 1, 2, 7, 0, 0, DateTimeKind.Utc), "ev-1"), message);
    }

    [Theory]
    [InlineData("contractVersion", 2, "Unsupported or missing contractVersion.")]
    [InlineData("eventId", null, "eventId is required.")]
    [InlineData("waSessionId", null, "sessionId or sessionName is required.")]
    [InlineData("messageId", " ", "messageId is required.")]
    [InlineData("chatId", null, "chatId is required.")]
    public void Incoming_payload_missing_required_fields_is_rejected(string field, object? value, string expected)
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(GroupPayload)!.AsObject();
        // Setting the node to null removes the value, and otherwise replaces it. Version 2 counts
        // as unsupported, and a whitespace messageId counts as missing.
        node[field] = value is null ? null : System.Text.Json.Nodes.JsonValue.Create(value);
        var source = JsonSerializer.Deserialize<WaMessage>(node.ToJsonString(), BelritraJson.Options)!;

        // TryMap reports failure through its return value, a null message and a reason string, not
        // through an exception.
        Assert.False(BelritraIncomingMessageMapper.TryMap(source, DateTimeOffset.UnixEpoch, out var message, out var reason));
        Assert.Null(message);
        Assert.Equal(expected, reason);
    }

    [Fact]
    public async Task Text_send_posts_the_message_with_the_bearer_token()
    {
        var handler = new StubHandler(HttpStatusCode.OK, """{"success":true,"messageId":"wamid-1"}""");
        var provider = new BelritraWhatsAppProvider(new HttpClient(handler), BelritraProviderOptions.Create("https://gateway.test/base//"), new StubToken("tok"));

        var result = await provider.SendTextAsync("session-1", "120363@g.us", "hello", CancellationToken.None);

        Assert.Equal(new ProviderSendResult(true, ProviderResultClass.Success, "wamid-1"), result);
        // The doubled trailing slash in the configured base is expected to collapse so the send
        // path is joined with a single slash.
        Assert.Equal("https://gateway.test/base/api/messaging/send", handler.Request!.RequestUri!.ToString());
        Assert.Equal("Bearer tok", handler.Request.Headers.Authorization!.ToString());
        using var body = JsonDocument.Parse(handler.Body!);
        Assert.Equal("session-1", body.RootElement.GetProperty("sessionId").GetString());
        Assert.Equal("120363@g.us", body.RootElement.GetProperty("chatId").GetString());
    }

    /// <summary>
    /// The expected classes are: an empty token gives Unauthorized before the status matters, 409
    /// keeps the gateway error code, and 503 is transient with the status as its code. An empty 200
    /// body is an invalid response, and success false is a permanent send failure.
    /// </summary>
    [Theory]
    [InlineData("", 200, "", ProviderResultClass.Unauthorized, "NO_TOKEN")]
    [InlineData("tok", 409, """{"error":{"code":"Belritra:DuplicateMessage"}}""", ProviderResultClass.PermanentFailure, "Belritra:DuplicateMessage")]
    [InlineData("tok", 503, "down", ProviderResultClass.TransientFailure, "503")]
    [InlineData("tok", 200, "", ProviderResultClass.PermanentFailure, "INVALID_RESPONSE")]
    [InlineData("tok", 200, """{"success":false,"errorMessage":"no"}""", ProviderResultClass.PermanentFailure, "SEND_FAILED")]
    public async Task Failed_send_is_classified(string token, int status, string body, ProviderResultClass expected, string code)
    {
        var provider = new BelritraWhatsAppProvider(new HttpClient(new StubHandler((HttpStatusCode)status, body)), BelritraProviderOptions.Create("https://gateway.test"), new StubToken(token));

        var result = await provider.SendTextAsync("session-1", "967771234567@c.us", "hello", CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(expected, result.Classification);
        Assert.Equal(code, result.ErrorCode);
    }

    [Fact]
    public async Task Cancelled_send_is_passed_to_the_caller_instead_of_a_failure()
    {
        var provider = new BelritraWhatsAppProvider(new HttpClient(new StubHandler(HttpStatusCode.OK, "")), BelritraProviderOptions.Create("https://gateway.test"), new StubToken("tok"));

        // The token is already cancelled, so the provider must let OperationCanceledException
        // reach the caller, not turn it into a failed result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => provider.SendTextAsync("session-1", "967771234567@c.us", "hello", new CancellationToken(true)));
    }

    [Fact]
    public async Task Blank_session_is_refused_before_any_request()
    {
        var handler = new StubHandler(HttpStatusCode.OK, "");
        var provider = new BelritraWhatsAppProvider(new HttpClient(handler), BelritraProviderOptions.Create("https://gateway.test"), new StubToken("tok"));

        await Assert.ThrowsAsync<ArgumentException>(() => provider.SendTextAsync(" ", "967771234567@c.us", "hello", CancellationToken.None));
        // Request stays null only if the handler was never called, which proves the blank session
        // was refused before any HTTP call.
        Assert.Null(handler.Request);
    }

    private sealed class StubToken(string token) : IProviderAccessTokenSource
    {
        public ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken) => ValueTask.FromResult(token);
    }

    private sealed class StubHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }
        public string? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // The body is read inside the handler while the request content is still available, so
            // later assertions can parse it.
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }
}
