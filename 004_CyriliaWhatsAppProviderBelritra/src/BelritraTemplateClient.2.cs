/*
 * Wraps four calls to a template messaging HTTP API: listing templates, fetching one revision,
 * submitting a template send and polling its status. Each call links the caller's token to a
 * per-call timeout through Deadline, sends through the shared http helper and reads a size-capped
 * body with ReadObjectAsync. ReadObjectAsync rejects non-object roots and duplicate keys, and
 * small field helpers then check each value's type and range. The list and revision reads go
 * through GetAsync and throw ProviderTemplateException, while submit and status return result
 * records. The caller's own cancellation is rethrown, and timeouts, transport errors and malformed
 * replies map to three fixed codes.
 */
using System.Buffers;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// Calls the Belritra template API. Each call has its own deadline, replies are size-limited and
/// strictly validated, and failures map to fixed error codes.
/// </summary>
public sealed class BelritraTemplateClient : IProviderTemplateClient
{
    /// <summary>
    /// Every request in this class is sent through this one adapter, built from the client, options
    /// and token source.
    /// </summary>
    private readonly BelritraHttpSupport http;
    /// <summary>
    /// Read once at construction and used as the budget for each call.
    /// </summary>
    private readonly TimeSpan timeout;

    /// <summary>Production construction keeps Belritra transport semantics in the adapter.</summary>
    public BelritraTemplateClient(HttpClient httpClient, BelritraProviderOptions options, IProviderAccessTokenSource tokenSource)
    {
        Guard.NotNull(httpClient, nameof(httpClient));
        Guard.NotNull(options, nameof(options));
        Guard.NotNull(tokenSource, nameof(tokenSource));
        this.http = new BelritraHttpSupport(httpClient, options, tokenSource);
        this.timeout = options.RequestTimeout;
    }

    public async Task<ProviderTemplatePage> ListAsync(int skip, int max, CancellationToken ct)
    {
        // Accepts skip of zero or more and max from 1 to 1000.
        if (skip < 0 || max < 1 || max > 1000) throw new ArgumentOutOfRangeException(nameof(max));
        // Invariant culture keeps the digits ASCII whatever the thread culture, so skip 20 and max
        // 50 give "SkipCount=20&MaxResultCount=50".
        return await GetAsync("api/app/message-template?SkipCount=" + skip.ToString(CultureInfo.InvariantCulture) + "&MaxResultCount="
            + max.ToString(CultureInfo.InvariantCulture), root =>
        {
            JsonElement totalCount = Required(root, "totalCount");
            JsonElement items = Required(root, "items");
            // The page must be self-consistent: with max 50 and totalCount 3, a reply holding 4
            // items is rejected even though 4 is under max.
            if (!totalCount.TryGetInt64(out long total) || total < 0 || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > max || items.GetArrayLength() > total) throw InvalidResponse();
            List<ProviderTemplateItem> parsed = new();
            // Template ids must be unique within one page, and a repeated id fails the whole page.
            HashSet<Guid> identifiers = new();
            foreach (JsonElement item in items.EnumerateArray())
            {
                Guid id = GuidValue(Required(item, "id"));
                if (!identifiers.Add(id)) throw InvalidResponse();
                // Both names must be non-blank and at most 128 characters, and publishedRevisionId
                // may be missing or null.
                parsed.Add(new ProviderTemplateItem(id, Text(item, "name", 128), Text(item, "displayName", 128), Boolean(item, "isActive"), OptionalGuid(item, "publishedRevisionId")));
            }
            return new ProviderTemplatePage(total, parsed.AsReadOnly());
        }, ct).ConfigureAwait(false);
    }

    public async Task<ProviderTemplateRevision> GetRevisionAsync(Guid templateId, Guid revisionId, CancellationToken ct)
    {
        ValidId(templateId); ValidId(revisionId);
        // The D format writes each GUID as 36 hyphenated characters.
        return await GetAsync($"api/app/message-template/{templateId:D}/revision/{revisionId:D}", root =>
        {
            Guid returnedId = GuidValue(Required(root, "id"));
            // The echoed id must equal the requested revision, so a reply describing a different
            // revision is treated as invalid.
            if (returnedId != revisionId) throw InvalidResponse();
            // The schema and manifest are returned as raw JSON strings of up to 262,144 characters
            // and are not parsed here.
            return new ProviderTemplateRevision(returnedId, PositiveInt(root, "revisionNumber"), Boolean(root, "isPublished"), Text(root, "variablesSchemaJson", 262_144), Text(root, "contentManifestJson", 262_144));
        }, ct).ConfigureAwait(false);
    }

    public async Task<TemplateSubmitResult> SubmitAsync(FrozenTemplateSendRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The serialized bytes are parsed again so the root element can be handed to the send
        // helper, and the document stays alive until the send finishes.
        byte[] serialized = TemplateRequestSerializer.SerializeUtf8(request);
        using JsonDocument payload = JsonDocument.Parse(serialized);
        using CancellationTokenSource deadline = Deadline(ct);
        // Declared outside the try so the catch can still classify a failure by the status that
        // arrived before it.
        int? statusCode = null;
        try
        {
            using HttpResponseMessage response = await http.SendJsonAsync(HttpMethod.Post, "api/messaging/send-template", payload.RootElement, true, deadline.Token).ConfigureAwait(false);
            statusCode = (int)response.StatusCode;
            // Only 202 counts as acceptance, so any other status, 200 included, returns Rejected
            // or AmbiguousFailure with a vetted error code.
            if (statusCode != (int)HttpStatusCode.Accepted)
            {
                TemplateSubmitKind kind = IsRejected(statusCode.Value) ? TemplateSubmitKind.Rejected : TemplateSubmitKind.AmbiguousFailure;
                return new TemplateSubmitResult(kind, null, statusCode, await ErrorCodeAsync(response, deadline.Token).ConfigureAwait(false), RetryAfter(response));
            }
            using JsonDocument body = await ReadObjectAsync(response, 65_536, deadline.Token).ConfigureAwait(false);
            TemplateStatusResult status = ParseStatus(body.RootElement, statusCode.Value);
            // The accepted reply must report the same template revision that was sent.
            if (status.TemplateRevision != request.TemplateRevision) throw InvalidResponse();
            return new TemplateSubmitResult(TemplateSubmitKind.Accepted, status, statusCode, status.SafeErrorCode, RetryAfter(response));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (ExpectedFailure(e))
        {
            // A 202 followed by a malformed body yields AmbiguousFailure with
            // PROVIDER_INVALID_RESPONSE, and a 400 whose error body then times out yields Rejected
            // with PROVIDER_TIMEOUT.
            return new TemplateSubmitResult(statusCode.HasValue && IsRejected(statusCode.Value) ? TemplateSubmitKind.Rejected : TemplateSubmitKind.AmbiguousFailure, null, statusCode, FailureCode(e), null);
        }
    }

    public async Task<TemplateStatusResult> GetStatusAsync(Guid requestId, CancellationToken ct)
    {
        // ValidId runs before the try, so an empty id throws ArgumentException to the caller
        // instead of becoming a result.
        ValidId(requestId); ct.ThrowIfCancellationRequested();
        using CancellationTokenSource deadline = Deadline(ct);
        int? statusCode = null;
        try
        {
            using HttpResponseMessage response = await http.SendJsonAsync(HttpMethod.Get, $"api/messaging/template-requests/{requestId:D}", null, true, deadline.Token).ConfigureAwait(false);
            statusCode = (int)response.StatusCode;
            // A status other than 200 gives an unsuccessful result with revision 0 and no parsed
            // fields.
            if (statusCode != (int)HttpStatusCode.OK) return new TemplateStatusResult(false, requestId, null, null, null, 0, statusCode, await ErrorCodeAsync(response, deadline.Token).ConfigureAwait(false), RetryAfter(response));
            using JsonDocument body = await ReadObjectAsync(response, 65_536, deadline.Token).ConfigureAwait(false);
            TemplateStatusResult result = ParseStatus(body.RootElement, statusCode.Value);
            // The reply must describe the request that was asked for.
            if (result.RequestId != requestId) throw InvalidResponse();
            // ParseStatus leaves RetryAfter null, so it is filled in from the response headers
            // here.
            return result with { RetryAfter = RetryAfter(response) };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (ExpectedFailure(exception))
        {
            return new TemplateStatusResult(false, requestId, null, null, null, 0, statusCode, FailureCode(exception), null);
        }
    }

    /// <summary>
    /// Shared by the two read operations, with a 1 MiB body limit; a parse callback that throws
    /// InvalidResponse becomes PROVIDER_INVALID_RESPONSE.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, Func<JsonElement, T> parse, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using CancellationTokenSource deadline = Deadline(ct);
        int? statusCode = null;
        try
        {
            using HttpResponseMessage response = await http.SendJsonAsync(HttpMethod.Get, path, null, true, deadline.Token).ConfigureAwait(false);
            statusCode = (int)response.StatusCode;
            // The exception carries the status code and a vetted error code taken from the error
            // body.
            if (statusCode != (int)HttpStatusCode.OK) throw new ProviderTemplateException(statusCode, await ErrorCodeAsync(response, deadline.Token).ConfigureAwait(false));
            using JsonDocument body = await ReadObjectAsync(response, 1_048_576, deadline.Token).ConfigureAwait(false);
            return parse(body.RootElement);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (ExpectedFailure(exception))
        {
            throw new ProviderTemplateException(statusCode, FailureCode(exception));
        }
    }

    /// <summary>
    /// The returned source cancels when either the caller cancels or the timeout elapses, and each
    /// caller disposes it with using.
    /// </summary>
    private CancellationTokenSource Deadline(CancellationToken ct)
    {
        CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        source.CancelAfter(timeout);
        return source;
    }

    /// <summary>
    /// A 4xx is treated as a definite rejection unless it is 408, 425 or 429, so 404 is Rejected
    /// while 429 and every 5xx stay ambiguous.
    /// </summary>
    private static bool IsRejected(int code) => code is >= 400 and < 500 and not (408 or 425 or 429);

    /// <summary>Retry-After input is deliberately bounded and never persisted as an upstream string.</summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        RetryConditionHeaderValue? header = response.Headers.RetryAfter;
        // Delta is preferred, and an absolute date is turned into the time remaining from now.
        TimeSpan? delta = header?.Delta ?? (header?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
        if (delta is null) return null;
        // The value is clamped to 0 through 60 seconds, so a date five minutes ahead gives 60
        // seconds and a past date gives 0.
        return TimeSpan.FromSeconds(Math.Max(0, Math.Min(60, delta.Value.TotalSeconds)));
    }

    /// <summary>
    /// An InvalidOperationException counts as expected unless it is a
    /// ProviderAuthenticationRequiredException, which this filter lets pass through.
    /// </summary>
    private static bool ExpectedFailure(Exception e) => e is HttpRequestException or IOException or OperationCanceledException or JsonException or FormatException or ArgumentException || (e is InvalidOperationException && e is not ProviderAuthenticationRequiredException);

    /// <summary>
    /// Cancellation is tested first, so a TaskCanceledException from the deadline maps to
    /// PROVIDER_TIMEOUT.
    /// </summary>
    private static string FailureCode(Exception e) => e is OperationCanceledException ? "PROVIDER_TIMEOUT" : e is HttpRequestException or IOException ? "PROVIDER_TRANSPORT_ERROR" : "PROVIDER_INVALID_RESPONSE";
    private static InvalidOperationException InvalidResponse() => new("Invalid template provider response.");
    private static void ValidId(Guid id) { if (id == Guid.Empty) throw new ArgumentException("A template identifier is required."); }

    private static TemplateStatusResult ParseStatus(JsonElement root, int httpStatus)
    {
        int? deliveryStatus = null;
        // deliveryStatus may be absent or null, and otherwise it must be a number that fits in an
        // Int32.
        if (root.TryGetProperty("deliveryStatus", out JsonElement delivery) && delivery.ValueKind != JsonValueKind.Null)
        {
            if (delivery.ValueKind != JsonValueKind.Number || !delivery.TryGetInt32(out int value)) throw InvalidResponse();
            deliveryStatus = value;
        }
        // errorCode is kept only when it is a string on the SafeCode list, and the trailing null
        // is the Retry-After value that callers set themselves.
        return new TemplateStatusResult(true, GuidValue(Required(root, "requestId")), Text(root, "preparationStatus", 128), deliveryStatus, OptionalGuid(root, "outgoingMessageId"), PositiveInt(root, "templateRevision"), httpStatus, root.TryGetProperty("errorCode", out JsonElement code) && code.ValueKind == JsonValueKind.String ? SafeCode(code.GetString()) : null, null);
    }

    private static JsonElement Required(JsonElement root, string name)
    {
        // Because non-object elements are rejected here, each field helper also checks that its
        // parent is an object.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out JsonElement value)) throw InvalidResponse();
        return value;
    }
    /// <summary>
    /// Blank strings are rejected, and the length limit counts UTF-16 characters.
    /// </summary>
    private static string Text(JsonElement root, string name, int max) { JsonElement e = Required(root, name); if (e.ValueKind != JsonValueKind.String) throw InvalidResponse(); string? s = e.GetString(); if (string.IsNullOrWhiteSpace(s) || s!.Length > max) throw InvalidResponse(); return s; }
    /// <summary>
    /// Zero and negative values are rejected, so 0 is never a valid revision number.
    /// </summary>
    private static int PositiveInt(JsonElement root, string name) { JsonElement e = Required(root, name); if (e.ValueKind != JsonValueKind.Number || !e.TryGetInt32(out int v) || v <= 0) throw InvalidResponse(); return v; }
    private static bool Boolean(JsonElement root, string name) { JsonElement e = Required(root, name); if (e.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw InvalidResponse(); return e.GetBoolean(); }
    /// <summary>
    /// The value must be a GUID string and must not be the empty GUID.
    /// </summary>
    private static Guid GuidValue(JsonElement value) { if (value.ValueKind != JsonValueKind.String || !value.TryGetGuid(out Guid v) || v == Guid.Empty) throw InvalidResponse(); return v; }
    /// <summary>
    /// A missing or null property gives null, but a present value must still pass GuidValue.
    /// </summary>
    private static Guid? OptionalGuid(JsonElement root, string name) => root.TryGetProperty(name, out JsonElement e) && e.ValueKind != JsonValueKind.Null ? GuidValue(e) : null;

    /// <summary>
    /// Reads error.code from a failure body, and any body that cannot be read or parsed, or that
    /// has no listed code, gives PROVIDER_HTTP_ERROR.
    /// </summary>
    private static async Task<string> ErrorCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using JsonDocument body = await ReadObjectAsync(response, 65_536, ct).ConfigureAwait(false);
            if (body.RootElement.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.Object && error.TryGetProperty("code", out JsonElement code) && code.ValueKind == JsonValueKind.String)
                return SafeCode(code.GetString()) ?? "PROVIDER_HTTP_ERROR";
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentException)
        {
        }
        return "PROVIDER_HTTP_ERROR";
    }

    /// <summary>
    /// Only codes on this fixed list pass through unchanged, and any other upstream text becomes
    /// null.
    /// </summary>
    private static string? SafeCode(string? code) => code is "Belritra:TemplateInvalidInput" or "Belritra:TemplateNotFound" or "Belritra:DuplicateMessage" or "Belritra:TemplateRequestNotFound" or "Belritra:TemplateSessionNotReady" or "Belritra:TemplateIdempotencyConflict" or "Belritra:TemplateArtifactUnavailable" or "Belritra:TemplateInvalidTransition" or "Belritra:TemplatePreparationFailed" or "Belritra:TemplateInvalidContent" or "Belritra:TemplateReferenceUnavailable" or "Belritra:TemplateServiceUnavailable" or "Belritra:TemplateEnqueueFailed" or "Belritra:TemplateExpired" ? code : null;

    private static async Task<JsonDocument> ReadObjectAsync(HttpResponseMessage response, int maxBytes, CancellationToken ct)
    {
        // A declared length over the limit fails at once, and a missing Content-Length is left to
        // the streaming check below.
        if (response.Content is null || response.Content.Headers.ContentLength > maxBytes) throw InvalidResponse();
        using Stream stream = await Cancellable(response.Content.ReadAsStreamAsync(), ct).ConfigureAwait(false);
        using MemoryStream output = new();
        byte[] buffer = new byte[4096];
        while (true)
        {
            // Each read asks for at most one byte past the limit, so with a limit of 65,536 and
            // 65,000 bytes held the next read asks for 537, and at most one byte over is ever
            // kept.
            int read = await Cancellable(stream.ReadAsync(buffer, 0, Math.Min(buffer.Length, maxBytes + 1 - (int)output.Length), ct), ct).ConfigureAwait(false);
            if (read == 0) break;
            output.Write(buffer, 0, read);
            if (output.Length > maxBytes) throw InvalidResponse();
        }
        // MaxDepth 16 rejects deeply nested replies while parsing.
        JsonDocument document = JsonDocument.Parse(output.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
        // The document is disposed here on failure because the caller's using never receives it.
        try { if (document.RootElement.ValueKind != JsonValueKind.Object) throw InvalidResponse(); UniqueProperties(document.RootElement); return document; }
        catch { document.Dispose(); throw; }
    }

    /// <summary>
    /// Checks every object, at any depth, for a property name repeated under ordinal comparison, so
    /// a body such as {"id":1,"id":2} is rejected.
    /// </summary>
    private static void UniqueProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in value.EnumerateObject()) { if (!names.Add(property.Name)) throw InvalidResponse(); UniqueProperties(property.Value); }
        }
        else if (value.ValueKind == JsonValueKind.Array) foreach (JsonElement item in value.EnumerateArray()) UniqueProperties(item);
    }

    /// <summary>
    /// Races the task against the token so a read that ignores cancellation cannot outlast the
    /// deadline.
    /// </summary>
    private static async Task<T> Cancellable<T>(Task<T> task, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        TaskCompletionSource<bool> canceled = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenRegistration registration = ct.Register(() => canceled.TrySetResult(true));
        if (await Task.WhenAny(task, canceled.Task).ConfigureAwait(false) != task)
        {
            // The abandoned task's exception is observed so that a later fault does not go
            // unobserved.
            _ = task.ContinueWith(static t => _ = t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            ct.ThrowIfCancellationRequested();
        }
        // Checked again after the task wins, so a cancellation that arrives at the same moment
        // still throws.
        ct.ThrowIfCancellationRequested();
        return await task.ConfigureAwait(false);
    }
}
