/*
 * Wraps a gateway's OAuth token endpoint and its WhatsApp session and group endpoints behind the
 * provider session interfaces. Every request goes through one BelritraHttpSupport instance built
 * in the constructor from the injected HttpClient, options and token source. Token calls post form
 * data, and session and group calls send JSON through SendJsonForDtoAsync, which turns expected
 * transport, timeout and JSON failures into a logged null. Public methods then turn that null into
 * false, an empty list, a failure result or, for the create, webhook and discovery calls, an
 * exception. Session ids travel as strings, are parsed as GUIDs, and are written back into URLs in
 * hyphenated "D" form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// Session and group operations against the Belritra gateway. Session ids must be GUIDs. Failures
/// are logged, and most are returned as false, null or empty instead of thrown.
/// </summary>
public sealed class BelritraSessionClient : IWhatsAppProviderSessionClient, IWhatsAppProviderSessionReceptionClient
{
    /// <summary>
    /// Shared transport for all requests; only the form and JSON send helpers and the bounded body
    /// reader are used from it.
    /// </summary>
    private readonly BelritraHttpSupport _http;
    /// <summary>
    /// Never null: the constructor swaps in a no-op logger when none is given, so logging calls
    /// need no null checks.
    /// </summary>
    private readonly ILogger<BelritraSessionClient> _logger;

    /// <summary>
    /// The logger is optional; other arguments go straight into the transport helper, and any
    /// checks on them belong to it.
    /// </summary>
    public BelritraSessionClient(HttpClient httpClient, BelritraProviderOptions options, IProviderAccessTokenSource tokenSource, ILogger<BelritraSessionClient>? logger = null)
    {
        _http = new BelritraHttpSupport(httpClient, options, tokenSource);
        _logger = logger ?? NullLogger<BelritraSessionClient>.Instance;
    }

    /// <summary>
    /// Performs an OAuth password grant against connect/token and maps the reply into a
    /// ProviderLoginResult rather than throwing for gateway or transport failures.
    /// </summary>
    public async Task<ProviderLoginResult> LoginAsync(ProviderLoginRequest request, CancellationToken cancellationToken)
    {
        Guard.NotNull(request, nameof(request));
        // Blank usernames are rejected, but the password check uses IsNullOrEmpty, so a password
        // of only spaces still goes to the gateway.
        if (string.IsNullOrWhiteSpace(request.UserNameOrEmailAddress)) throw new ArgumentException("Provider username is required.", nameof(request));
        if (string.IsNullOrEmpty(request.Password)) throw new ArgumentException("Provider password is required.", nameof(request));
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["client_id"] = "Belritra_App",
            ["scope"] = "Belritra offline_access",
            ["username"] = request.UserNameOrEmailAddress,
            ["password"] = request.Password
        };
        try
        {
            // The response is disposed when the try block ends, after the body has been read into
            // a string.
            using var response = await _http.SendFormAsync("connect/token", form, cancellationToken).ConfigureAwait(false);
            // Caps the token response read at 64 KiB (65,536 bytes).
            var body = await BelritraHttpSupport.ReadBoundedBodyAsync(response, cancellationToken, 64 * 1024).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new ProviderLoginResult(false, OAuthError(body) ?? $"Provider login HTTP {(int)response.StatusCode}.", null, null, ((int)response.StatusCode).ToString());
            var dto = JsonSerializer.Deserialize<TokenDto>(body, BelritraJson.Options);
            // A 2xx reply that is the JSON literal null or lacks access_token counts as failure
            // with code INVALID_TOKEN_RESPONSE.
            if (dto is null || string.IsNullOrWhiteSpace(dto.AccessToken))
                return new ProviderLoginResult(false, "Provider returned an empty OAuth token contract.", null, null, "INVALID_TOKEN_RESPONSE");
            var token = new ProviderTokenInfo(dto.AccessToken, dto.ExpiresIn, dto.TokenType, dto.RefreshToken, dto.Scope);
            return new ProviderLoginResult(true, "تم تسجيل الدخول إلى Belritra.", token, null, ((int)response.StatusCode).ToString());
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return new ProviderLoginResult(false, "Provider login timed out.", null, null, "TIMEOUT"); }
        catch (HttpRequestException) { return new ProviderLoginResult(false, "Provider login HTTP request failed.", null, null, "HTTP"); }
        catch (JsonException) { return new ProviderLoginResult(false, "Provider login response did not match the Belritra OAuth contract.", null, null, "JSON"); }
    }


    /// <summary>
    /// Exchanges a refresh token at the same connect/token endpoint, with the same result mapping
    /// and failure codes as LoginAsync.
    /// </summary>
    public async Task<ProviderLoginResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken)) throw new ArgumentException("Refresh token is required.", nameof(refreshToken));
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = "Belritra_App",
            ["refresh_token"] = refreshToken
        };
        try
        {
            using var response = await _http.SendFormAsync("connect/token", form, cancellationToken).ConfigureAwait(false);
            var body = await BelritraHttpSupport.ReadBoundedBodyAsync(response, cancellationToken, 64 * 1024).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new ProviderLoginResult(false, OAuthError(body) ?? $"Provider token refresh HTTP {(int)response.StatusCode}.", null, null, ((int)response.StatusCode).ToString());
            var dto = JsonSerializer.Deserialize<TokenDto>(body, BelritraJson.Options);
            if (dto is null || string.IsNullOrWhiteSpace(dto.AccessToken))
                return new ProviderLoginResult(false, "Provider returned an empty OAuth refresh contract.", null, null, "INVALID_TOKEN_RESPONSE");
            // When the reply carries no new refresh_token, the token passed in is kept, so the
            // caller can refresh again later.
            return new ProviderLoginResult(true, "تم تحديث جلسة Belritra.", new ProviderTokenInfo(dto.AccessToken, dto.ExpiresIn, dto.TokenType, dto.RefreshToken ?? refreshToken, dto.Scope), null, ((int)response.StatusCode).ToString());
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return new ProviderLoginResult(false, "Provider token refresh timed out.", null, null, "TIMEOUT"); }
        catch (HttpRequestException) { return new ProviderLoginResult(false, "Provider token refresh HTTP request failed.", null, null, "HTTP"); }
        catch (JsonException) { return new ProviderLoginResult(false, "Provider token refresh response did not match the Belritra OAuth contract.", null, null, "JSON"); }
    }

    /// <summary>
    /// Overload that creates the session with webhooks disabled.
    /// </summary>
    public Task<ProviderWhatsAppSession> CreateSessionAsync(string name, bool autoStart, CancellationToken cancellationToken) => CreateSessionAsync(name, autoStart, false, cancellationToken);

    public async Task<ProviderWhatsAppSession> CreateSessionAsync(string name, bool autoStart, bool webhookEnabled, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Session name is required.", nameof(name));
        var payload = new CreateSessionPayload(name.Trim(), autoStart, webhookEnabled);
        // throwOnHttpFailure is true here, so a rejected create throws
        // ProviderSessionOperationException carrying the status code rather than returning null.
        var session = MapSession(await SendJsonForDtoAsync<SessionDto>(HttpMethod.Post, "api/whatsapp/sessions", payload, cancellationToken, true).ConfigureAwait(false));
        LogOperation("CreateSession", session is not null);
        return session;
    }

    public async Task<ProviderWhatsAppSession?> SetWebhookAsync(string sessionId, bool enabled, CancellationToken cancellationToken)
    {
        // Unlike most methods here, an unparseable id throws instead of returning a failure value.
        if (!TrySessionId(sessionId, out var id)) throw new ArgumentException("Session ID must be a GUID.", nameof(sessionId));
        var relativeUrl = $"api/whatsapp/sessions/{id:D}/webhook";
        var payload = new SetWebhookPayload(enabled);
        var session = MapSession(await SendJsonForDtoAsync<SessionDto>(HttpMethod.Put, relativeUrl, payload, cancellationToken, true).ConfigureAwait(false));
        LogOperation("SetSessionWebhook", session is not null);
        return session;
    }

    public async Task<IReadOnlyList<ProviderWhatsAppSession>> GetSessionsAsync(CancellationToken cancellationToken)
    {
        // Requests one page of at most 100 sessions; no further pages are fetched.
        const string relativeUrl = "api/whatsapp/sessions?MaxResultCount=100";
        var page = await SendJsonForDtoAsync<PagedSessionsDto>(HttpMethod.Get, relativeUrl, null, cancellationToken, true).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Provider session discovery did not return a readable catalog.");
        if (page.Items is null)
            throw new InvalidOperationException("Provider session discovery did not return a readable catalog.");
        // MapSession drops entries that are null or have an empty Guid id, so comparing counts
        // detects any such entry and fails the whole discovery rather than returning a partial
        // list.
        var sessions = page.Items.Select(MapSession).Where(static x => x is not null).Cast<ProviderWhatsAppSession>().ToArray();
        if (sessions.Length != page.Items.Count)
            throw new InvalidOperationException("Provider session discovery returned an invalid session identity.");
        _logger.LogInformation(ProviderLogEvents.SessionDiscoveryCompleted, "Provider session discovery completed. SessionCount={SessionCount}", sessions.Length);
        return sessions;
    }

    /// <summary>
    /// Start, stop, activate, deactivate and restart all post to sessions/{id}/{action} through
    /// SessionActionAsync and report only success or failure.
    /// </summary>
    public Task<bool> StartAsync(string sessionId, CancellationToken cancellationToken) => SessionActionAsync(sessionId, "start", cancellationToken);
    public Task<bool> StopAsync(string sessionId, CancellationToken cancellationToken) => SessionActionAsync(sessionId, "stop", cancellationToken);
    public Task<bool> ActivateAsync(string sessionId, CancellationToken cancellationToken) => SessionActionAsync(sessionId, "activate", cancellationToken);
    public Task<bool> DeactivateAsync(string sessionId, CancellationToken cancellationToken) => SessionActionAsync(sessionId, "deactivate", cancellationToken);
    /// <summary>
    /// Deletes a session; an unparseable id returns false without any request.
    /// </summary>
    public async Task<bool> DeleteAsync(string sessionId, CancellationToken cancellationToken)
    {
        if (!TrySessionId(sessionId, out var id)) return false;
        try
        {
            // Success is judged by status code alone; the response body is not read.
            using var response = await _http.SendJsonAsync<object?>(HttpMethod.Delete, $"api/whatsapp/sessions/{id:D}", null, true, cancellationToken).ConfigureAwait(false);
            var succeeded = response.IsSuccessStatusCode;
            LogOperation("DeleteSession", succeeded, (int)response.StatusCode);
            return succeeded;
        }
        catch (Exception exception) when (IsExpectedTransportFailure(exception, cancellationToken))
        {
            LogTransportFailure("DeleteSession", exception);
            return false;
        }
    }

    /// <summary>
    /// The argument named mobileNumber is parsed as a session GUID; connected means the session's
    /// Status equals "WORKING", compared case-insensitively.
    /// </summary>
    public async Task<bool> IsConnectedAsync(string mobileNumber, CancellationToken cancellationToken)
    {
        if (!TrySessionId(mobileNumber, out var id)) return false;
        var dto = await GetJsonAsync<SessionDto>($"api/whatsapp/sessions/{id:D}", cancellationToken).ConfigureAwait(false);
        return dto is not null && string.Equals(dto.Status, "WORKING", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<ProviderQrResult> GetQrAsync(string mobileNumber, CancellationToken cancellationToken)
    {
        // The error text goes in the last field; the other four fields stay null.
        if (!TrySessionId(mobileNumber, out var id))
            return new ProviderQrResult(null, null, null, null, "Session ID must be a GUID.");
        var dto = await GetJsonAsync<QrDto>($"api/whatsapp/sessions/{id:D}/qr", cancellationToken).ConfigureAwait(false);
        LogOperation("GetQr", dto is not null);
        // A null DTO covers a rejected request, a transport failure or a JSON null body; otherwise
        // the gateway's own status and error message are passed through.
        return dto is null
            ? new ProviderQrResult(null, null, null, null, "QR request failed.")
            : new ProviderQrResult(null, dto.QrCodeBase64, dto.Status, null, dto.ErrorMessage);
    }

    public Task<bool> RestartAsync(string mobileNumber, CancellationToken cancellationToken) => SessionActionAsync(mobileNumber, "restart", cancellationToken);
    /// <summary>
    /// Completes with false at once and sends no request.
    /// </summary>
    public Task<bool> ResetAsync(string mobileNumber, CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary>
    /// Reads groups page by page until the gateway returns a short page, a page adds no new
    /// identity, or 100 pages (at most 5,000 groups) have been read. Example: 120 groups gives
    /// pages of 50, 50 and 20, and the third stops the loop because 20 &lt; 50.
    /// </summary>
    public async Task<IReadOnlyList<ProviderGroup>> GetGroupsAsync(string mobileNumber, CancellationToken cancellationToken)
    {
        if (!TrySessionId(mobileNumber, out var id)) return Array.Empty<ProviderGroup>();
        const int pageSize = 50;
        const int maxPages = 100;
        var groups = new List<GroupDto>();
        // Identities are compared ordinally; a group seen on an earlier page is skipped, so
        // overlapping pages do not produce duplicates.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 0; page < maxPages; page++)
        {
            var skip = page * pageSize;
            var pageGroups = await GetRequiredGroupPageAsync($"api/whatsapp/groups?sessionId={id:D}&maxResultCount={pageSize}&skipCount={skip}", cancellationToken).ConfigureAwait(false);
            var added = 0;
            foreach (var dto in pageGroups)
            {
                // The Jid is the identity when present, otherwise Id, matching the id MapGroup
                // later picks.
                var identity = string.IsNullOrWhiteSpace(dto.Jid) ? dto.Id : dto.Jid;
                if (string.IsNullOrWhiteSpace(identity) || !seen.Add(identity)) continue;
                groups.Add(dto);
                added++;
            }
            // Stopping when a page adds nothing ends the loop even if the gateway keeps returning
            // the same full page.
            if (pageGroups.Count < pageSize || added == 0) break;
        }
        var result = groups.Select(MapGroup).Where(static x => x is not null).Cast<ProviderGroup>().ToArray();
        _logger.LogInformation(ProviderLogEvents.SessionOperationCompleted, "Provider session operation completed. ProviderOperation={ProviderOperation} ResultCount={ResultCount}", "GetGroups", result.Length);
        return result;
    }

    /// <summary>
    /// A page read never returns null: a null result is retried up to three times, waiting 200 ms
    /// after the first failure and 400 ms after the second, and the third failure throws so that a
    /// partial group list is never returned as complete.
    /// </summary>
    private async Task<List<GroupDto>> GetRequiredGroupPageAsync(string relativeUrl, CancellationToken cancellationToken)
    {
        const int maxAttempts = 3;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var page = await GetJsonAsync<List<GroupDto>>(relativeUrl, cancellationToken).ConfigureAwait(false);
            if (page is not null) return page;
            if (attempt < maxAttempts)
                await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), cancellationToken).ConfigureAwait(false);
        }
        throw new HttpRequestException("Belritra group paging failed before the complete group list was received.");
    }

    public async Task<ProviderGroupDetails?> GetGroupAsync(string mobileNumber, string groupId, CancellationToken cancellationToken)
    {
        // Returns null for a bad session id, a blank group id, a failed request or a group with no
        // usable Jid or Id.
        if (!TrySessionId(mobileNumber, out var id) || string.IsNullOrWhiteSpace(groupId)) return null;
        // The group id is trimmed and URL-escaped because it is placed in the path.
        var dto = await GetJsonAsync<GroupDto>($"api/whatsapp/groups/{Uri.EscapeDataString(groupId.Trim())}?sessionId={id:D}", cancellationToken).ConfigureAwait(false);
        var group = MapGroup(dto);
        if (group is null) return null;
        // dto is non-null here because MapGroup returned a group only for a non-null DTO.
        var participants = dto!.Participants?.Select(x => new ProviderGroupParticipant(
            string.IsNullOrWhiteSpace(x.Jid) ? x.Id ?? string.Empty : x.Jid!,
            x.PhoneNumber,
            x.DisplayName,
            x.IsAdmin == true || !string.IsNullOrWhiteSpace(x.Admin),
            x.IsSuperAdmin == true))
            .Where(x => !string.IsNullOrWhiteSpace(x.Id)).ToArray() ?? Array.Empty<ProviderGroupParticipant>();
        // ParticipantCount is replaced with the filtered count, so it can be lower than the raw
        // list length MapGroup used.
        return new ProviderGroupDetails(group with { ParticipantCount = participants.Length }, participants);
    }

    public Task<IReadOnlyList<ProviderContact>> GetContactsAsync(string mobileNumber, CancellationToken cancellationToken)
    {
        // The parse result is discarded; an empty list is returned for any input, and no request
        // is sent.
        _ = TrySessionId(mobileNumber, out _);
        return Task.FromResult<IReadOnlyList<ProviderContact>>(Array.Empty<ProviderContact>());
    }

    /// <summary>
    /// Completes with null and sends no request.
    /// </summary>
    public Task<ProviderCustomerInfo?> GetCustomerInfoAsync(CancellationToken cancellationToken) => Task.FromResult<ProviderCustomerInfo?>(null);


    /// <summary>
    /// Posts a bodyless action request with throwOnHttpFailure false, so a rejected status, a
    /// transport failure or a JSON null body all give false.
    /// </summary>
    private async Task<bool> SessionActionAsync(string sessionId, string action, CancellationToken cancellationToken)
    {
        if (!TrySessionId(sessionId, out var id)) return false;
        var dto = await SendJsonForDtoAsync<SessionDto>(HttpMethod.Post, $"api/whatsapp/sessions/{id:D}/{action}", null, cancellationToken, false).ConfigureAwait(false);
        var succeeded = dto is not null;
        LogOperation(action, succeeded);
        return succeeded;
    }


    /// <summary>
    /// Shorthand for a GET with no payload that returns null on a rejected status.
    /// </summary>
    private async Task<T?> GetJsonAsync<T>(string relativeUrl, CancellationToken cancellationToken) where T : class
        => await SendJsonForDtoAsync<T>(HttpMethod.Get, relativeUrl, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Central JSON exchange: returns the deserialized body on 2xx, logs and returns null on
    /// expected failures, and throws for a rejected status only when throwOnHttpFailure is true.
    /// </summary>
    private async Task<T?> SendJsonForDtoAsync<T>(HttpMethod method, string relativeUrl, object? payload, CancellationToken cancellationToken, bool throwOnHttpFailure = false) where T : class
    {
        try
        {
            using var response = await _http.SendJsonAsync(method, relativeUrl, payload, true, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(ProviderLogEvents.SessionOperationFailed, "Provider HTTP operation was rejected. HttpMethod={HttpMethod} ResponseContract={ResponseContract} StatusCode={StatusCode}", method.Method, typeof(T).Name, (int)response.StatusCode);
                if (throwOnHttpFailure) throw new ProviderSessionOperationException((int)response.StatusCode);
                return null;
            }
            // Successful bodies are read up to 512 KiB, eight times the token-response limit,
            // because session and group lists are larger.
            var body = await BelritraHttpSupport.ReadBoundedBodyAsync(response, cancellationToken, 512 * 1024).ConfigureAwait(false);
            // The JSON literal null deserializes to null, which callers cannot tell apart from a
            // failed request.
            return JsonSerializer.Deserialize<T>(body, BelritraJson.Options);
        }
        catch (Exception exception) when (IsExpectedTransportFailure(exception, cancellationToken))
        {
            // The operation is logged as method and contract name, e.g. "GET:QrDto".
            LogTransportFailure($"{method.Method}:{typeof(T).Name}", exception);
            return null;
        }
    }

    /// <summary>
    /// The status code is optional and is logged as null when the caller has none, as in most
    /// session actions.
    /// </summary>
    private void LogOperation(string operation, bool succeeded, int? statusCode = null)
    {
        if (succeeded)
            _logger.LogInformation(ProviderLogEvents.SessionOperationCompleted, "Provider session operation completed. ProviderOperation={ProviderOperation} StatusCode={StatusCode}", operation, statusCode);
        else
            _logger.LogWarning(ProviderLogEvents.SessionOperationFailed, "Provider session operation failed. ProviderOperation={ProviderOperation} StatusCode={StatusCode}", operation, statusCode);
    }

    private void LogTransportFailure(string operation, Exception exception)
    {
        _logger.LogWarning(ProviderLogEvents.SessionOperationFailed, exception, "Provider session transport operation failed. ProviderOperation={ProviderOperation} FailureType={FailureType}", operation, exception.GetType().Name);
    }

    /// <summary>
    /// Expected failures are authentication-required, HTTP transport and JSON errors, plus
    /// cancellations not requested by the caller, which are timeouts; a caller's own cancellation
    /// does not match and is rethrown.
    /// </summary>
    private static bool IsExpectedTransportFailure(Exception exception, CancellationToken cancellationToken)
        => exception is ProviderAuthenticationRequiredException or HttpRequestException or JsonException ||
           (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    /// <summary>
    /// Trims before parsing; Guid.TryParse accepts several GUID layouts, and the URL builders
    /// always rewrite the value in hyphenated "D" form. A null value gives false.
    /// </summary>
    private static bool TrySessionId(string? value, out Guid sessionId) => Guid.TryParse(value?.Trim(), out sessionId);
    /// <summary>
    /// Sessions with an empty Guid id map to null; a missing name or status becomes an empty
    /// string.
    /// </summary>
    private static ProviderWhatsAppSession? MapSession(SessionDto? dto)
        => dto is null || dto.Id == Guid.Empty ? null : new ProviderWhatsAppSession(dto.Id, dto.Name ?? string.Empty, dto.Status ?? string.Empty, dto.PhoneNumber, dto.IsActive, dto.CreationTime, dto.LastSyncTime, dto.WebhookEnabled, dto.WebhookSyncPending);

    private static ProviderGroup? MapGroup(GroupDto? dto)
    {
        if (dto is null) return null;
        var id = string.IsNullOrWhiteSpace(dto.Jid) ? dto.Id : dto.Jid;
        // A group without a name takes its id as the display name; ParticipantCount is the raw
        // list size, or 0 when the list is absent.
        return string.IsNullOrWhiteSpace(id) ? null : new ProviderGroup(id, string.IsNullOrWhiteSpace(dto.Name) ? id : dto.Name!, dto.CanReceive, dto.IsReadOnly, dto.IsLocked, dto.IsAnnounce, dto.Participants?.Count ?? 0);
    }

    /// <summary>
    /// Returns null when the error body is not valid JSON, so callers fall back to the status-based
    /// message.
    /// </summary>
    private static string? OAuthError(string body)
    {
        try { var dto = JsonSerializer.Deserialize<OAuthErrorDto>(body, BelritraJson.Options); return dto?.ErrorDescription ?? dto?.Error; }
        catch (JsonException) { return null; }
    }
    private sealed record CreateSessionPayload(string Name, bool AutoStart, bool WebhookEnabled);
    private sealed record SetWebhookPayload(bool Enabled);
    /// <summary>
    /// Snake_case OAuth token fields; ExpiresIn is nullable, so an omitted lifetime stays null.
    /// </summary>
    private sealed class TokenDto
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("expires_in")] public int? ExpiresIn { get; set; }
        [JsonPropertyName("token_type")] public string? TokenType { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("scope")] public string? Scope { get; set; }
    }
    private sealed class OAuthErrorDto { [JsonPropertyName("error")] public string? Error { get; set; } [JsonPropertyName("error_description")] public string? ErrorDescription { get; set; } }
    /// <summary>
    /// Only Items is bound from the paged reply; a missing Items makes GetSessionsAsync throw.
    /// </summary>
    private sealed class PagedSessionsDto { public List<SessionDto>? Items { get; set; } }
    private sealed class SessionDto { public Guid Id { get; set; } public string? Name { get; set; } public string? Status { get; set; } public string? PhoneNumber { get; set; } public bool IsActive { get; set; } public DateTime CreationTime { get; set; } public DateTime? LastSyncTime { get; set; } public bool? WebhookEnabled { get; set; } public bool WebhookSyncPending { get; set; } }
    private sealed class QrDto { public string? QrCodeBase64 { get; set; } public string? Status { get; set; } public string? ErrorMessage { get; set; } }
    /// <summary>
    /// Id and Jid are both optional; the mapping code prefers Jid and drops groups with neither.
    /// </summary>
    private sealed class GroupDto { public string? Id { get; set; } public string? Jid { get; set; } public string? Name { get; set; } public bool? IsReadOnly { get; set; } public bool? IsLocked { get; set; } public bool? IsAnnounce { get; set; } public List<GroupParticipantDto>? Participants { get; set; } public bool CanReceive { get; set; } }
    /// <summary>
    /// Admin status can arrive either as an IsAdmin flag or as non-blank Admin text, and both are
    /// honoured.
    /// </summary>
    private sealed class GroupParticipantDto { public string? Id { get; set; } public string? Jid { get; set; } public string? PhoneNumber { get; set; } public string? Admin { get; set; } public bool? IsAdmin { get; set; } public bool? IsSuperAdmin { get; set; } public string? DisplayName { get; set; } }
}
