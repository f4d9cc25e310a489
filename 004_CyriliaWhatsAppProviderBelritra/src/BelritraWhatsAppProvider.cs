/*
 * Turns send requests into JSON POSTs for a messaging HTTP API and maps each reply to a
 * ProviderSendResult, and separately validates and serializes template send requests. The public
 * send methods check and normalize the session and chat id, build a payload record, and pass it to
 * SendCoreAsync. SendCoreAsync sends through the shared BelritraHttpSupport, reads a capped body
 * and sorts the outcome into success, transient, permanent, unauthorized or duplicate results.
 * TemplateRequestSerializer checks every field, throws TemplateJson.Invalid() on the first bad
 * one, and returns UTF-8 JSON that is checked again for size and nesting depth.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

public sealed class BelritraWhatsAppProvider : IWhatsAppProvider, IWhatsAppProviderTextSender, IWhatsAppProviderExtendedSender
{
    /// <summary>
    /// Used in three places: to spot a duplicate in a 409 error body, to spot one in a
    /// success:false send response, and as the error code of DuplicateRejected, so both paths
    /// report the same code.
    /// </summary>
    private const string DuplicateMessageCode = "Belritra:DuplicateMessage";
    private readonly BelritraHttpSupport _http;

    /// <summary>
    /// Every HTTP call, token lookup and body sanitizing goes through this one helper built from
    /// the injected client, options and token source.
    /// </summary>
    public BelritraWhatsAppProvider(HttpClient httpClient, BelritraProviderOptions options, IProviderAccessTokenSource tokenSource)
    {
        _http = new BelritraHttpSupport(httpClient, options, tokenSource);
    }

    /// <summary>
    /// Sends to a private chat under a fresh reference id: a GUID in "N" format, 32 hex digits
    /// without hyphens.
    /// </summary>
    public Task<ProviderSendResult> SendTextAsync(string deviceId, string recipient, string text, CancellationToken cancellationToken)
        => SendTextAsync(new ProviderTextSendRequest(
            deviceId,
            ProviderRecipientKind.Private,
            recipient,
            text,
            Guid.NewGuid().ToString("N")), cancellationToken);

    /// <summary>
    /// Only the session, normalized chat id, text and reply id reach the payload, and link preview
    /// is always on, so a request's reference id and priority are not sent.
    /// </summary>
    public Task<ProviderSendResult> SendTextAsync(ProviderTextSendRequest request, CancellationToken cancellationToken)
    {
        Guard.NotNull(request, nameof(request));
        return SendCoreAsync("api/messaging/send", new SendTextPayload(
            RequireSessionReference(request.DeviceId),
            NormalizeChatId(request.Recipient, request.RecipientKind),
            request.Text,
            request.ReplyMessageId,
            LinkPreview: true), cancellationToken);
    }

    /// <summary>
    /// Marks the recipient as a group so NormalizeChatId applies group addressing, then reuses the
    /// text path.
    /// </summary>
    public Task<ProviderSendResult> SendGroupTextAsync(string deviceId, string groupId, string text, string referenceId, int priority, string? replyMessageId, CancellationToken cancellationToken)
        => SendTextAsync(new ProviderTextSendRequest(
            deviceId,
            ProviderRecipientKind.Group,
            groupId,
            text,
            referenceId,
            priority,
            replyMessageId), cancellationToken);

    public Task<ProviderSendResult> SendFileAsync(ProviderFileSendRequest request, CancellationToken cancellationToken)
    {
        Guard.NotNull(request, nameof(request));
        var contract = GetFileContract(request.FileName);
        return SendCoreAsync("api/messaging/send-file", new SendFilePayload(
            RequireSessionReference(request.DeviceId),
            NormalizeChatId(request.Recipient, GuessRecipientKind(request.Recipient)),
            new FilePayload(contract.Mimetype, request.FileName, null, request.ContentBase64),
            contract.MessageType,
            request.ReplyMessageId,
            request.Caption), cancellationToken);
    }

    /// <summary>
    /// Answers at once with a permanent UNSUPPORTED result and makes no HTTP call; SendVCardAsync
    /// below does the same.
    /// </summary>
    public Task<ProviderSendResult> SendStickerAsync(ProviderFileSendRequest request, CancellationToken cancellationToken)
        => Task.FromResult(Unsupported("Sticker messages"));

    public Task<ProviderSendResult> SendVCardAsync(ProviderVCardSendRequest request, CancellationToken cancellationToken)
        => Task.FromResult(Unsupported("vCard messages"));

    private async Task<ProviderSendResult> SendCoreAsync<T>(string relativeUrl, T payload, CancellationToken cancellationToken)
    {
        // Exception mapping: a missing token gives Unauthorized; cancellation by the caller's
        // token is rethrown; any other cancellation, such as a client timeout, gives a transient
        // TIMEOUT; HttpRequestException is transient; ArgumentException and anything else are
        // permanent.
        try
        {
            // retryable: true lets the helper retry this POST; duplicate rejections are reported
            // as permanent so the caller does not resend them.
            using var response = await _http.SendJsonAsync(HttpMethod.Post, relativeUrl, payload, retryable: true, cancellationToken).ConfigureAwait(false);
            // The body is read with a limit of 4096 passed to the helper, so error text and
            // duplicate checks see at most that bounded read.
            var body = await BelritraHttpSupport.ReadBoundedBodyAsync(response, cancellationToken, 4096).ConfigureAwait(false);
            // A 409 whose JSON body carries the duplicate code maps to PermanentFailure, so the same
            // content is not resent. Any other non-success status is classified from the status
            // code alone.
            if (!response.IsSuccessStatusCode)
                return response.StatusCode == HttpStatusCode.Conflict && IsDuplicateError(body)
                    ? DuplicateRejected()
                : new ProviderSendResult(false, BelritraHttpSupport.Classify(response.StatusCode), null, ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture), ErrorText(body));
            // HTTP success alone is not treated as delivery; the body must confirm it.
            if (string.IsNullOrWhiteSpace(body)) return InvalidResponse("Provider returned HTTP success with an empty send response.");
            SendResponse? sendResponse;
            try { sendResponse = JsonSerializer.Deserialize<SendResponse>(body, BelritraJson.Options); }
            catch (JsonException) { return InvalidResponse("Provider returned HTTP success with an unrecognized send response."); }
            // Success is nullable so that a missing field can be told apart from false; a 200
            // response with no success field is a permanent INVALID_RESPONSE.
            if (sendResponse?.Success is null) return InvalidResponse("Provider send response did not contain success.");
            // Prefers MessageId and falls back to QueueId when it is null or blank; with MessageId
            // " " and QueueId "q1" the reference is "q1".
            var reference = !string.IsNullOrWhiteSpace(sendResponse.MessageId) ? sendResponse.MessageId : sendResponse.QueueId;
            // A success:false response is permanent either way, but keeps the reference so the
            // failed message can still be traced.
            if (!sendResponse.Success.Value)
                return sendResponse.ErrorCode == DuplicateMessageCode
                    ? DuplicateRejected()
                    : new ProviderSendResult(false, ProviderResultClass.PermanentFailure, reference, "SEND_FAILED", ErrorText(sendResponse.ErrorMessage));
            return new ProviderSendResult(true, ProviderResultClass.Success, reference);
        }
        catch (ProviderAuthenticationRequiredException ex) { return new(false, ProviderResultClass.Unauthorized, null, "NO_TOKEN", ex.Message); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(false, ProviderResultClass.TransientFailure, null, "TIMEOUT", "Provider request timed out."); }
        catch (HttpRequestException ex) { return new(false, ProviderResultClass.TransientFailure, null, ex.GetType().Name, "Provider HTTP request failed."); }
        catch (ArgumentException ex) { return new(false, ProviderResultClass.PermanentFailure, null, "INVALID_REQUEST", ex.Message); }
        catch (Exception ex) { return new(false, ProviderResultClass.PermanentFailure, null, ex.GetType().Name, "Provider adapter failed before a classified response was produced."); }
    }

    /// <summary>
    /// Whitespace is trimmed, so " s1 " is sent as "s1"; a null or blank value throws
    /// ArgumentException.
    /// </summary>
    private static string RequireSessionReference(string value)
        => string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException("Belritra session ID or session name is required.", nameof(value))
            : value.Trim();

    private static string NormalizeChatId(string value, ProviderRecipientKind kind) => ProviderChatAddress.Normalize(value, kind);
    /// <summary>
    /// A null recipient makes the ?. chain yield null, which is not true, so it counts as Private.
    /// </summary>
    private static ProviderRecipientKind GuessRecipientKind(string recipient)
        => recipient?.Trim().EndsWith("@g.us", StringComparison.OrdinalIgnoreCase) == true ? ProviderRecipientKind.Group : ProviderRecipientKind.Private;
    /// <summary>
    /// The extension is lowercased first, so "Photo.JPG" gives ("image/jpeg", 2); a missing or
    /// unknown extension falls back to ("application/octet-stream", 1).
    /// </summary>
    private static (string Mimetype, int MessageType) GetFileContract(string fileName)
        => Path.GetExtension(fileName)?.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => ("image/jpeg", 2),
            ".png" => ("image/png", 2),
            ".gif" => ("image/gif", 2),
            ".webp" => ("image/webp", 2),
            ".mp4" => ("video/mp4", 3),
            ".mov" => ("video/quicktime", 3),
            ".mp3" => ("audio/mpeg", 4),
            ".ogg" or ".opus" => ("audio/ogg", 4),
            ".wav" => ("audio/wav", 4),
            ".pdf" => ("application/pdf", 1),
            ".txt" => ("text/plain", 1),
            _ => ("application/octet-stream", 1)
        };
    private static ProviderSendResult InvalidResponse(string message) => new(false, ProviderResultClass.PermanentFailure, null, "INVALID_RESPONSE", message);
    private static ProviderSendResult DuplicateRejected()
        => new(false, ProviderResultClass.PermanentFailure, null, DuplicateMessageCode,
            "Belritra rejected duplicate message content; automatic retry is disabled.");

    /// <summary>
    /// True only for a JSON object of the shape {"error":{"code":"Belritra:DuplicateMessage"}}; any
    /// other shape, a blank body or JSON that fails to parse gives false.
    /// </summary>
    private static bool IsDuplicateError(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.Object
                && error.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                && code.GetString() == DuplicateMessageCode;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// This returns without any HTTP call, classed as a permanent failure.
    /// </summary>
    private static ProviderSendResult Unsupported(string feature) => new(false, ProviderResultClass.PermanentFailure, null, "UNSUPPORTED_BY_BELRITRA_CONTRACT", feature + " are not present in the supplied Belritra client contract.");
    /// <summary>
    /// The sanitized text is used when it has content; otherwise a generic message is used, so a
    /// failure result always has some error text.
    /// </summary>
    private static string ErrorText(string? text)
    {
        var safe = BelritraHttpSupport.SanitizeDiagnosticBody(text);
        return string.IsNullOrWhiteSpace(safe) ? "Provider send failed." : safe;
    }

    private sealed record SendTextPayload(string SessionId, string ChatId, string Text, string? ReplyTo, bool LinkPreview);
    private sealed record SendFilePayload(string SessionId, string ChatId, FilePayload File, int MessageType, string? ReplyTo, string? Caption);
    private sealed record FilePayload(string Mimetype, string Filename, string? Url, string? Data);

    /// <summary>
    /// IsQueued and AckName are read from JSON but not used by SendCoreAsync.
    /// </summary>
    private sealed class SendResponse
    {
        public bool? Success { get; set; }
        public string? MessageId { get; set; }
        public string? QueueId { get; set; }
        public bool IsQueued { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ErrorCode { get; set; }
        public string? AckName { get; set; }
    }
}

public static class TemplateRequestSerializer
{
    /// <summary>
    /// Any validation failure throws TemplateJson.Invalid(), so callers get one kind of exception
    /// and no detail about which field failed.
    /// </summary>
    public static byte[] SerializeUtf8(FrozenTemplateSendRequest input)
    {
        Guard.NotNull(input, nameof(input));
        // SessionId must parse as a non-empty GUID, TemplateRevision must be 1 or more, and Output
        // must be a declared enum member.
        if (!Guid.TryParse(input.SessionId, out var session) || session == Guid.Empty || input.TemplateRevision < 1 || !Enum.IsDefined(typeof(ProviderTemplateOutputType), input.Output)) throw TemplateJson.Invalid();
        Required(input.ChatId, 100);
        // Required runs first, so ChatId is known to be non-null here; every character must be
        // printable ASCII from 33 to 126, which rules out spaces and control characters.
        if (input.ChatId.Any(c => c < 33 || c > 126)) throw TemplateJson.Invalid();
        Required(input.TemplateName, 128);
        Required(input.IdempotencyKey, 128);
        // ReplyTo may be null or empty; only a length over 200 is rejected.
        if (input.ReplyTo?.Length > 200) throw TemplateJson.Invalid();
        // The document stays alive until the method returns because its RootElement is written
        // into the output during serialization.
        using var variables = TemplateJson.ParseObject(input.VariablesJson, 1048576);
        // The property names are written out in camelCase, and Output is sent as its enum name
        // rather than its number.
        var data = JsonSerializer.SerializeToUtf8Bytes(new
        {
            sessionId = input.SessionId,
            chatId = input.ChatId,
            templateName = input.TemplateName,
            templateRevision = input.TemplateRevision,
            output = input.Output.ToString(),
            variables = variables.RootElement,
            idempotencyKey = input.IdempotencyKey,
            replyTo = input.ReplyTo
        }, BelritraJson.Options);
        // The variables are limited to 1048576 when parsed, but the other fields add to that, so
        // the whole output is checked against the same limit.
        if (data.Length > 1048576) throw TemplateJson.Invalid();
        // Re-parsing with MaxDepth 8 rejects output nested more than eight levels, mostly from
        // deep variables; the JsonException this throws is not turned into TemplateJson.Invalid().
        using var validate = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 8 });
        return data;
    }

    private static void Required(string text, int max)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > max) throw TemplateJson.Invalid();
    }
}
