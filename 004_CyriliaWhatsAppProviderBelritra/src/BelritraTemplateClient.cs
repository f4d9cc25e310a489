/*
 * Lists message templates, reads single template revisions, submits template sends and polls send
 * status against a provider HTTP API. Each call links the caller's token to a deadline taken from
 * options.RequestTimeout and sends through BelritraHttpSupport. It reads a size-capped body that
 * must be a JSON object with no repeated property names, then checks each field with strict
 * validators. Listing and revision reads throw ProviderTemplateException on failure, while submit
 * and status calls return results that classify the outcome. Caller cancellation is rethrown
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra
{
    /// <summary>
    /// The HTTP helper and timeout are set once in the constructor and only read afterwards.
    /// </summary>
    public sealed class BelritraTemplateClient : IProviderTemplateClient
    {
        private readonly BelritraHttpSupport http;
        private readonly TimeSpan timeout;

        public BelritraTemplateClient(HttpClient httpClient, BelritraProviderOptions options, IProviderAccessTokenSource tokenSource)
        {
            Guard.NotNull(httpClient, nameof(httpClient));
            Guard.NotNull(options, nameof(options));
            Guard.NotNull(tokenSource, nameof(tokenSource));
            http = new BelritraHttpSupport(httpClient, options, tokenSource);
            timeout = options.RequestTimeout;
        }

        public async Task<ProviderTemplatePage> ListAsync(int skip, int max, CancellationToken ct)
        {
            // skip must be at least 0 and max must be from 1 to 1000; both are checked before any
            // request is made.
            if (skip < 0 || max < 1 || max > 1000) throw new ArgumentOutOfRangeException(nameof(max));
            return await GetAsync("api/app/message-template?SkipCount=" + skip.ToString(CultureInfo.InvariantCulture) + "&MaxResultCount=" + max.ToString(CultureInfo.InvariantCulture), root =>
            {
                JsonElement totalElement = Required(root, "totalCount"); JsonElement items = Required(root, "items");
                // The page is rejected as a whole if the item count exceeds max or the reported
                // total. For example, max 50 with 51 items fails, and so does a totalCount of 3
                // with 4 items.
                if (!totalElement.TryGetInt64(out long total) || total < 0 || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > max || items.GetArrayLength() > total) throw InvalidResponse();
                List<ProviderTemplateItem> values = new List<ProviderTemplateItem>(); HashSet<Guid> identifiers = new HashSet<Guid>();
                foreach (JsonElement item in items.EnumerateArray())
                {
                    // A repeated template id anywhere in the page fails the whole page rather than
                    // dropping the duplicate.
                    Guid id = GuidValue(Required(item, "id")); if (!identifiers.Add(id)) throw InvalidResponse();
                    values.Add(new ProviderTemplateItem(id, Text(item, "name", 128), Text(item, "displayName", 128), Boolean(item, "isActive"), OptionalGuid(item, "publishedRevisionId")));
                }
                return new ProviderTemplatePage(total, values.AsReadOnly());
            }, ct).ConfigureAwait(false);
        }

        public async Task<ProviderTemplateRevision> GetRevisionAsync(Guid templateId, Guid revisionId, CancellationToken ct)
        {
            ValidId(templateId); ValidId(revisionId);
            return await GetAsync("api/app/message-template/" + templateId.ToString("D") + "/revision/" + revisionId.ToString("D"), root =>
            {
                // The echoed id must equal the requested revisionId. Both JSON text fields may
                // hold up to 262144 characters.
                Guid id = GuidValue(Required(root, "id")); if (id != revisionId) throw InvalidResponse();
                return new ProviderTemplateRevision(id, PositiveInt(root, "revisionNumber"), Boolean(root, "isPublished"), Text(root, "variablesSchemaJson", 262144), Text(root, "contentManifestJson", 262144));
            }, ct).ConfigureAwait(false);
        }

        public async Task<TemplateSubmitResult> SubmitAsync(FrozenTemplateSendRequest request, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The request is serialized, then parsed back so it can be passed as a JsonElement;
            // payload stays alive until the method returns.
            byte[] body = TemplateRequestSerializer.SerializeUtf8(request);
            using JsonDocument payload = JsonDocument.Parse(body);
            using CancellationTokenSource deadline = Deadline(ct); int? statusCode = null;
            try
            {
                using HttpResponseMessage response = await http.SendJsonAsync(HttpMethod.Post, "api/messaging/send-template", payload.RootElement, true, deadline.Token).ConfigureAwait(false);
                // Only 202 counts as accepted. Any other status goes through IsRejected: 400 gives
                // Rejected, while 429 or 500 gives UnknownOutcome.
                statusCode = (int)response.StatusCode; if (statusCode != 202)
                {
                    TemplateSubmitKind kind = IsRejected(statusCode.Value) ? TemplateSubmitKind.Rejected : TemplateSubmitKind.UnknownOutcome; int? code = statusCode; string error = await ErrorCodeAsync(response, deadline.Token).ConfigureAwait(false);
                    return new TemplateSubmitResult(kind, null, code, error, RetryAfter(response));
                }
                using JsonDocument document = await ReadObjectAsync(response, 64 * 1024, deadline.Token).ConfigureAwait(false);
                TemplateStatusResult status = ParseStatus(document.RootElement, statusCode.Value);
                // A mismatched revision throws, and the catch turns it into UnknownOutcome with
                // PROVIDER_INVALID_RESPONSE, because 202 is not a rejecting status.
                if (status.TemplateRevision != request.TemplateRevision) throw InvalidResponse();
                return new TemplateSubmitResult(TemplateSubmitKind.Accepted, status, statusCode, status.SafeErrorCode, RetryAfter(response));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception exception) when (ExpectedFailure(exception))
            {
                // When the deadline fires but the caller's token does not, the first filter fails
                // and this branch runs. With no response, statusCode is null and the result is
                // UnknownOutcome with PROVIDER_TIMEOUT.
                return new TemplateSubmitResult(statusCode.HasValue && IsRejected(statusCode.Value) ? TemplateSubmitKind.Rejected : TemplateSubmitKind.UnknownOutcome,
                    null, statusCode, FailureCode(exception), null);
            }
        }

        public async Task<TemplateStatusResult> GetStatusAsync(Guid requestId, CancellationToken ct)
        {
            ValidId(requestId); ct.ThrowIfCancellationRequested();
            using CancellationTokenSource deadline = Deadline(ct); int? statusCode = null;
            try
            {
                using HttpResponseMessage response = await http.SendJsonAsync<object>(HttpMethod.Get, "api/messaging/template-requests/" + requestId.ToString("D"), null, true, deadline.Token).ConfigureAwait(false);
                // Any non-200 reply is returned as an unsuccessful result with revision 0, keeping
                // the HTTP code, the error code and Retry-After.
                statusCode = (int)response.StatusCode; if (statusCode != 200) { int? code = statusCode; string error = await ErrorCodeAsync(response, deadline.Token).ConfigureAwait(false); return new TemplateStatusResult(false, requestId, null, null, null, 0, code, error, RetryAfter(response)); }
                using JsonDocument document = await ReadObjectAsync(response, 64 * 1024, deadline.Token).ConfigureAwait(false);
                // The body must describe the request that was asked for; any other requestId
                // counts as an invalid response.
                TemplateStatusResult status = ParseStatus(document.RootElement, statusCode.Value); if (status.RequestId != requestId) throw InvalidResponse();
                // ParseStatus leaves RetryAfter null, so the header value is added here.
                return status with { RetryAfter = RetryAfter(response) };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception exception) when (ExpectedFailure(exception)) { return new TemplateStatusResult(false, requestId, null, null, null, 0, statusCode, FailureCode(exception), null); }
        }

        /// <summary>
        /// Shared by ListAsync and GetRevisionAsync. It allows bodies up to 1 MiB, against 64 KiB
        /// on the messaging paths, and reports every expected failure by throwing instead of
        /// returning a result.
        /// </summary>
        private async Task<T> GetAsync<T>(string path, Func<JsonElement, T> parse, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested(); using CancellationTokenSource deadline = Deadline(ct); int? statusCode = null;
            try
            {
                using HttpResponseMessage response = await http.SendJsonAsync<object>(HttpMethod.Get, path, null, true, deadline.Token).ConfigureAwait(false);
                statusCode = (int)response.StatusCode;
                if (statusCode != 200) { int? code = statusCode; string error = await ErrorCodeAsync(response, deadline.Token).ConfigureAwait(false); throw new ProviderTemplateException(code, error); }
                using JsonDocument document = await ReadObjectAsync(response, 1024 * 1024, deadline.Token).ConfigureAwait(false);
                // Validation failures thrown by parse are InvalidOperationException and leave as
                // PROVIDER_INVALID_RESPONSE.
                return parse(document.RootElement);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception exception) when (ExpectedFailure(exception)) { throw new ProviderTemplateException(statusCode, FailureCode(exception)); }
        }

        /// <summary>
        /// Callers own and dispose the returned source. Its token cancels when either the caller
        /// cancels or the timeout elapses.
        /// </summary>
        private CancellationTokenSource Deadline(CancellationToken ct) { CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(ct); source.CancelAfter(timeout); return source; }
        /// <summary>
        /// Only final client errors count as rejections. For example, 404 returns true, while 408,
        /// 425 and 429 return false and so remain unknown outcomes.
        /// </summary>
        private static bool IsRejected(int code) => code >= 400 && code < 500 && code != 408 && code != 425 && code != 429;
        /// <summary>
        /// Delta is preferred over Date. The result is clamped to 0–60 seconds: a date 90 s ahead
        /// gives 60 s, and a past date gives 0.
        /// </summary>
        private static TimeSpan? RetryAfter(HttpResponseMessage response) { TimeSpan? delay = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date is DateTimeOffset date ? date - DateTimeOffset.UtcNow : (TimeSpan?)null); return delay is null ? null : TimeSpan.FromSeconds(Math.Max(0, Math.Min(60, delay.Value.TotalSeconds))); }
        /// <summary>
        /// ProviderAuthenticationRequiredException is excluded, so it and any unlisted exception
        /// type propagate to the caller.
        /// </summary>
        private static bool ExpectedFailure(Exception e) => e is HttpRequestException or IOException or OperationCanceledException or JsonException or FormatException or ArgumentException || (e is InvalidOperationException && e is not ProviderAuthenticationRequiredException);
        /// <summary>
        /// Cancellation maps to timeout, transport faults to transport error, and everything else,
        /// such as JSON, format or validation errors, to invalid response.
        /// </summary>
        private static string FailureCode(Exception e) => e is OperationCanceledException ? "PROVIDER_TIMEOUT" : e is HttpRequestException or IOException ? "PROVIDER_TRANSPORT_ERROR" : "PROVIDER_INVALID_RESPONSE";
        private static InvalidOperationException InvalidResponse() => new InvalidOperationException("Invalid template provider response.");
        /// <summary>
        /// An empty Guid is rejected before any request is sent.
        /// </summary>
        private static void ValidId(Guid id) { if (id == Guid.Empty) throw new ArgumentException("A template identifier is required."); }

        private static TemplateStatusResult ParseStatus(JsonElement root, int httpStatus)
        {
            // deliveryStatus is optional: absent or null gives null, and any present value must be
            // a number that fits in Int32.
            int? delivery = null; if (root.TryGetProperty("deliveryStatus", out JsonElement d) && d.ValueKind != JsonValueKind.Null) { if (d.ValueKind != JsonValueKind.Number || !d.TryGetInt32(out int value)) throw InvalidResponse(); delivery = value; }
            // errorCode is kept only if SafeCode recognizes it; otherwise the result carries null.
            return new TemplateStatusResult(true, GuidValue(Required(root, "requestId")), Text(root, "preparationStatus", 128), delivery, OptionalGuid(root, "outgoingMessageId"), PositiveInt(root, "templateRevision"), httpStatus, root.TryGetProperty("errorCode", out var error) && error.ValueKind == JsonValueKind.String ? SafeCode(error.GetString()) : null, null);
        }
        /// <summary>
        /// The check also throws when root is not an object, so array items that are not objects
        /// are rejected here.
        /// </summary>
        private static JsonElement Required(JsonElement root, string name) { if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out JsonElement value)) throw InvalidResponse(); return value; }
        /// <summary>
        /// The string must be non-blank and at most max UTF-16 characters long.
        /// </summary>
        private static string Text(JsonElement root, string name, int max) { JsonElement value = Required(root, name); if (value.ValueKind != JsonValueKind.String) throw InvalidResponse(); string result = value.GetString(); if (string.IsNullOrWhiteSpace(result) || result.Length > max) throw InvalidResponse(); return result; }
        private static int PositiveInt(JsonElement root, string name) { JsonElement value = Required(root, name); if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result) || result <= 0) throw InvalidResponse(); return result; }
        private static bool Boolean(JsonElement root, string name) { JsonElement value = Required(root, name); if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False) throw InvalidResponse(); return value.GetBoolean(); }
        /// <summary>
        /// A Guid that parses but is all zeros is still rejected.
        /// </summary>
        private static Guid GuidValue(JsonElement value) { if (value.ValueKind != JsonValueKind.String || !value.TryGetGuid(out Guid result) || result == Guid.Empty) throw InvalidResponse(); return result; }
        /// <summary>
        /// An absent or null property yields null, but a present value must be a valid non-empty
        /// Guid.
        /// </summary>
        private static Guid? OptionalGuid(JsonElement root, string name) => root.TryGetProperty(name, out JsonElement value) && value.ValueKind != JsonValueKind.Null ? GuidValue(value) : null;

        /// <summary>
        /// Reads error.code from an error body. Unknown codes, non-JSON bodies and oversized bodies
        /// all fall back to PROVIDER_HTTP_ERROR. Transport errors and cancellation while reading
        /// are not caught here and reach the caller's handlers.
        /// </summary>
        private static async Task<string> ErrorCodeAsync(HttpResponseMessage response, CancellationToken ct)
        {
            try
            {
                using JsonDocument document = await ReadObjectAsync(response, 64 * 1024, ct).ConfigureAwait(false);
                if (document.RootElement.TryGetProperty("error", out JsonElement remote) && remote.ValueKind == JsonValueKind.Object &&
                    remote.TryGetProperty("code", out JsonElement code) && code.ValueKind == JsonValueKind.String)
                    return SafeCode(code.GetString()) ?? "PROVIDER_HTTP_ERROR";
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentException) { }
            return "PROVIDER_HTTP_ERROR";
        }
        /// <summary>
        /// An exact, case-sensitive allow-list of 14 codes. Any other provider text becomes null,
        /// so only listed codes pass out of this class.
        /// </summary>
        private static string? SafeCode(string? code) => code is "Belritra:TemplateInvalidInput" or "Belritra:TemplateNotFound" or "Belritra:DuplicateMessage" or "Belritra:TemplateRequestNotFound" or "Belritra:TemplateSessionNotReady" or "Belritra:TemplateIdempotencyConflict" or "Belritra:TemplateArtifactUnavailable" or "Belritra:TemplateInvalidTransition" or "Belritra:TemplatePreparationFailed" or "Belritra:TemplateInvalidContent" or "Belritra:TemplateReferenceUnavailable" or "Belritra:TemplateServiceUnavailable" or "Belritra:TemplateEnqueueFailed" or "Belritra:TemplateExpired" ? code : null;

        private static async Task<JsonDocument> ReadObjectAsync(HttpResponseMessage response, int maxBytes, CancellationToken ct)
        {
            // A declared Content-Length over the cap is rejected before any bytes are read.
            if (response.Content == null || response.Content.Headers.ContentLength > maxBytes) throw InvalidResponse();
            using Stream stream = await Cancellable(response.Content.ReadAsStreamAsync(), ct).ConfigureAwait(false);
            using MemoryStream output = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (true)
            {
                // Each read asks for at most maxBytes + 1 − length bytes, so the stream is read at
                // most one byte past the cap. For example, with maxBytes 65536, once 65536 bytes
                // are stored the next read asks for 1 byte.
                int read = await Cancellable(stream.ReadAsync(buffer, 0, Math.Min(buffer.Length, maxBytes + 1 - (int)output.Length), ct), ct).ConfigureAwait(false);
                if (read == 0) break;
                output.Write(buffer, 0, read);
                // The extra byte makes the length 65537, which rejects the body without buffering
                // more of it.
                if (output.Length > maxBytes) throw InvalidResponse();
            }
            // Nesting deeper than 16 levels fails the parse with a JsonException.
            JsonDocument document = JsonDocument.Parse(output.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
            // On success the caller takes ownership of the document. On any validation failure it
            // is disposed before the exception is rethrown.
            try { if (document.RootElement.ValueKind != JsonValueKind.Object) throw InvalidResponse(); UniqueProperties(document.RootElement); return document; }
            catch { document.Dispose(); throw; }
        }
        /// <summary>
        /// Walks the whole tree, and a repeated name in any nested object rejects the body.
        /// </summary>
        private static void UniqueProperties(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                // Names are compared ordinally, so "id" and "Id" are different properties.
                HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
                foreach (JsonProperty property in value.EnumerateObject()) { if (!names.Add(property.Name)) throw InvalidResponse(); UniqueProperties(property.Value); }
            }
            else if (value.ValueKind == JsonValueKind.Array) foreach (JsonElement item in value.EnumerateArray()) UniqueProperties(item);
        }
        /// <summary>
        /// Lets a read that ignores its token still end on cancellation. When the token wins the
        /// race, the abandoned task gets a continuation that reads its exception if it later
        /// faults.
        /// </summary>
        private static async Task<T> Cancellable<T>(Task<T> task, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested(); TaskCompletionSource<bool> canceled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using CancellationTokenRegistration registration = ct.Register(() => canceled.TrySetResult(true));
            // The continuation runs only on faults, since NotOnCanceled and NotOnRanToCompletion
            // exclude the other outcomes.
            if (await Task.WhenAny(task, canceled.Task).ConfigureAwait(false) != task) { task.ContinueWith(t => { _ = t.Exception; }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default); ct.ThrowIfCancellationRequested(); }
            // Checking the token again covers cancellation that arrives at the same moment the
            // task completes.
            ct.ThrowIfCancellationRequested(); return await task.ConfigureAwait(false);
        }
    }
}
