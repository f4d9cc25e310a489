/*
 * Talks to the provider's HTTP API for OAuth logins, token refresh, WhatsApp session lifecycle, QR
 * retrieval and group listing, and maps its JSON replies into provider-neutral records. Every call
 * goes through a shared BelritraHttpSupport instance, so the HttpClient, options and token source
 * given to the constructor apply to all requests. Session and group calls funnel into
 * SendJsonForDtoAsync, which turns rejected responses and expected transport failures into null
 * and logs them. Public methods then turn null into false, an empty list or a failure result. Most
 * session and group calls parse the session identifier as a GUID first and return early without
 * any request when it does not parse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// Implements both the session and session-reception contracts; the only instance state is the HTTP
/// helper and the logger, both set once in the constructor.
/// </summary>
public sealed class BelritraSessionClient : IWhatsAppProviderSessionClient, IWhatsAppProviderSessionReceptionClient
{
    private readonly BelritraHttpSupport _http;
    private readonly ILogger<BelritraSessionClient> _logger;

    public BelritraSessionClient(
        HttpClient httpClient,
        BelritraProviderOptions options,
        IProviderAccessTokenSource tokenSource,
        ILogger<BelritraSessionClient>? logger = null)
    {
        // All HTTP, token attachment and refresh go through BelritraHttpSupport, which shares the
        // given HttpClient and token source.
        _http = new BelritraHttpSupport(httpClient, options, tokenSource);
        // Falls back to a no-op logger so the logging calls below never need a null check.
        _logger = logger ?? NullLogger<BelritraSessionClient>.Instance;
    }

    // The token exchange is sent as application/x-www-form-urlencoded.
    public async Task<ProviderLoginResult> LoginAsync(ProviderLoginRequest request, CancellationToken cancellationToken)
    {
        // Argument faults throw before any request; network and contract faults further down come
        // back as failed results instead.
        Guard.NotNull(request, nameof(request));
        if (string.IsNullOrWhiteSpace(request.UserNameOrEmailAddress)) throw new ArgumentException("Provider username is required.", nameof(request));
        if (string.IsNullOrEmpty(request.Password)) throw new ArgumentException("Provider password is required.", nameof(request));

        // Password grant with a fixed client id; the offline_access scope is what asks the token
        // endpoint for a refresh token alongside the access token.
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["client_id"] = "Belritra_App",
            ["scope"] = "Belritra offline_access",
            ["username"] = request.UserNameOrEmailAddress,
            ["password"] = request.Password
        };

        try
        {
            using var response = await _http.SendFormAsync("connect/token", fields, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check, capped at 65536, because error replies
            // also carry the OAuth error fields used below.
            var body = await BelritraHttpSupport.ReadBoundedBodyAsync(response, cancellationToken, 65536).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new ProviderLoginResult(false, OAuthError(body) ?? $"Provider login HTTP {(int)response.StatusCode}.", null, null, ((int)response.StatusCode).ToString());

            var dto = JsonSerializer.Deserialize<TokenDto>(body, BelritraJson.Options);
            // A 2xx reply whose JSON is null or lacks access_token still counts as a failed login.
            if (dto is null || string.IsNullOrWhiteSpace(dto.AccessToken))
                return new ProviderLoginResult(false, "Provider returned an empty OAuth token contract.", null, null, "INVALID_TOKEN_RESPONSE");

            return new ProviderLoginResult(true, "تم تسجيل الدخول إلى Belritra.",
                new ProviderTokenInfo(dto.AccessToken, dto.ExpiresIn, dto.TokenType, dto.RefreshToken, dto.Scope),
                null, ((int)response.StatusCode).ToString());
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new ProviderLoginResult(false, "Provider login timed out.", null, null, "TIMEOUT");
        }
        catch (HttpRequestException)
        {
            return new ProviderLoginResult(false, "Provider login HTTP request failed.", null, null, "HTTP");
        }
        catch (JsonException)
        {
            return new ProviderLoginResult(false, "Provider login response did not match the Belritra OAuth contract.", null, null, "JSON");
        }
    }

    /// <summary>
    /// Same flow as LoginAsync, but with the refresh_token grant and no scope.
    /// </summary>
    public async Task<ProviderLoginResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken)) throw new ArgumentException("Refresh token is required.", nameof(refreshToken));

        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = "Belritra_App",
            ["refresh_token"] = refreshToken
        };

        try
        {
            using var response = await _http.SendFormAsync("connect/token", fields, cancellationToken).ConfigureAwait(false);
            var body = await BelritraHttpSupport.ReadBoundedBodyAsync(response, cancellationToken, 65536).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new ProviderLoginResult(false, OAuthError(body) ?? $"Provider token refresh HTTP {(int)response.StatusCode}.", null, null, ((int)response.StatusCode).ToString());

            var dto = JsonSerializer.Deserialize<TokenDto>(body, BelritraJson.Options);
            if (dto is null || string.IsNullOrWhiteSpace(dto.AccessToken))
                return new ProviderLoginResult(false, "Provider returned an empty OAuth refresh contract.", null, null, "INVALID_TOKEN_RESPONSE");

            return new ProviderLoginResult(true, "تم تحديث جلسة Belritra.",
                new ProviderTokenInfo(dto.AccessToken, dto.ExpiresIn, dto.TokenType, dto.RefreshToken ?? refreshToken, dto.Scope),
                null, ((int)response.StatusCode).ToString());
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new ProviderLoginResult(false, "Provider token refresh timed out.", null, null, "TIMEOUT");
        }
        catch (HttpRequestException)
        {
            return new ProviderLoginResult(false, "Provider token refresh HTTP request failed.", null, null, "HTTP");
        }
        catch (JsonException)
        {
            return new ProviderLoginResult(false, "Provider token refresh response did not match the Belritra OAuth contract.", null, null, "JSON");
        }
    }

    /// <summary>
    /// Overload that creates the session with its webhook disabled.
    /// </summary>
    public Task<ProviderWhatsAppSession?> CreateSessionAsync(string name, bool autoStart, CancellationToken cancellationToken)
        => CreateSessionAsync(name, autoStart, false, cancellationToken);

    public async Task<ProviderWhatsAppSession?> CreateSessionAsync(string name, bool autoStart, bool webhookEnabled, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Session name is required.", nameof(name));
        // The name is trimmed before sending. With throwOnHttpFailure a non-2xx reply throws
        // ProviderSessionOperationException carrying the status, while transport failures still
        // yield null. MapSession also returns null for a reply whose Id is an empty GUID.
        var result = MapSession(await SendJsonForDtoAsync<SessionDto>(HttpMethod.Post, "api/whatsapp/sessions", new CreateSessionPayload(name.Trim(), autoStart, webhookEnabled), cancellationToken, throwOnHttpFailure: true).ConfigureAwait(false));
        LogOperation("CreateSession", result is not null);
        return result;
    }

    public async Task<ProviderWhatsAppSession?> SetWebhookAsync(string sessionId, bool enabled, CancellationToken cancellationToken)
    {
        if (!TrySessionId(sessionId, out var id)) throw new ArgumentException("Session ID must be a GUID.", nameof(sessionId));
        // The parsed GUID is formatted with "D", so an input such as " {…} " with braces or spaces
        // reaches the URL as plain hyphenated form.
        var result = MapSession(await SendJsonForDtoAsync<SessionDto>(HttpMethod.Put, $"api/whatsapp/sessions/{id:D}/webhook", new SetWebhookPayload(enabled), cancellationToken, throwOnHttpFailure: true).ConfigureAwait(false));
        LogOperation("SetSessionWebhook", result is not null);
        return result;
    }

    public async Task<IReadOnlyList<ProviderWhatsAppSession>> GetSessionsAsync(CancellationToken cancellationToken)
    {
        // A single request asking for up to 100 sessions; no further pages are fetched.
        var response = await GetJsonAsync<PagedSessionsDto>("api/whatsapp/sessions?MaxResultCount=100", cancellationToken).ConfigureAwait(false);
        // A failed request gives an empty array, and entries with an empty Id are dropped by
        // MapSession.
        var result = response?.Items.Select(MapSession).Where(x => x is not null).Cast<ProviderWhatsAppSession>().ToArray() ?? [];
        _logger.LogInformation(ProviderLogEvents.SessionDiscoveryCompleted, "Provider session discovery completed. SessionCount={SessionCount}", result.Length);
        return result;
    }

    /// <summary>
    /// Each of these lifecycle actions is a bodyless POST to a sub-path named after the action.
    /// </summary>
    public Task<bool> StartAsync(string sessionId, CancellationToken cancellationToken) => SessionActionAsync(sessionId, "start", cancellationToken);
    public Task<bool> StopAsync(string sessionId, CancellationToken cancellationToken) => SessionActionAsync(sessionId, "stop", cancellationToken);
    public Task<bool> ActivateAsync(string sessionId, CancellationToken cancellationToken) => SessionActionAsync(sessionId, "activate", cancellationToken);
    public Task<bool> DeactivateAsync(string sessionId, CancellationToken cancellationToken) => SessionActionAsync(sessionId, "deactivate", cancellationToken);

    public async Task<bool> DeleteAsync(string sessionId, CancellationToken cancellationToken)
    {
        // An unparseable id returns false without a request.
        if (!TrySessionId(sessionId, out var id)) return false;
        try
        {
            using var response = await _http.SendJsonAsync(HttpMethod.Delete, $"api/whatsapp/sessions/{id:D}", (object?)null, allowAutomaticRefresh: true, cancellationToken).ConfigureAwait(false);
            // Success is judged by status alone; the response body is never read.
            var succeeded = response.IsSuccessStatusCode;
            LogOperation("DeleteSession", succeeded, (int)response.StatusCode);
            return succeeded;
        }
        catch (Exception ex) when (IsExpectedTransportFailure(ex, cancellationToken))
        {
            LogTransportFailure("DeleteSession", ex);
            return false;
        }
    }

    public async Task<bool> IsConnectedAsync(string mobileNumber, CancellationToken cancellationToken)
    {
        // The argument must parse as a session GUID despite its name.
        if (!TrySessionId(mobileNumber, out var id)) return false;
        var session = await GetJsonAsync<SessionDto>($"api/whatsapp/sessions/{id:D}", cancellationToken).ConfigureAwait(false);
        // Connected only when the fetched status equals "WORKING" ignoring case; a failed fetch
        // counts as not connected.
        return session is not null && string.Equals(session.Status, "WORKING", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<ProviderQrResult> GetQrAsync(string mobileNumber, CancellationToken cancellationToken)
    {
        if (!TrySessionId(mobileNumber, out var id)) return new ProviderQrResult(null, null, null, null, "Session ID must be a GUID.");

        var response = await GetJsonAsync<QrDto>($"api/whatsapp/sessions/{id:D}/qr", cancellationToken).ConfigureAwait(false);
        LogOperation("GetQr", response is not null);
        // The service's own status and error message are passed through, so a returned result can
        // still describe a failure.
        return response is null
            ? new ProviderQrResult(null, null, null, null, "QR request failed.")
            : new ProviderQrResult(null, response.QrCodeBase64, response.Status, null, response.ErrorMessage);
    }

    public Task<bool> RestartAsync(string mobileNumber, CancellationToken cancellationToken) => SessionActionAsync(mobileNumber, "restart", cancellationToken);
    public Task<bool> ResetAsync(string mobileNumber, CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary>
    /// Together these limit a listing to 100 pages of 50, i.e. at most 5000 rows read.
    /// </summary>
    private const int GroupPageSize = 50;
    private const int MaximumGroupPages = 100;

    public async Task<IReadOnlyList<ProviderGroup>> GetGroupsAsync(string mobileNumber, CancellationToken cancellationToken)
    {
        if (!TrySessionId(mobileNumber, out var id)) return [];
        var rows = new List<GroupDto>();
        // Tracks group identities across pages so repeated rows, or a server that ignores
        // skipCount, add nothing twice.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var pageNumber = 0; pageNumber < MaximumGroupPages; pageNumber++)
        {
            // E.g. 120 groups: skip 0 and 50 return full pages, skip 100 returns 20, and the loop
            // ends after that short page.
            var skip = pageNumber * GroupPageSize;
            // A page that still fails after retries throws out of this method, so callers never
            // receive a partial list.
            var page = await GetRequiredGroupPageAsync($"api/whatsapp/groups?sessionId={id:D}&maxResultCount={GroupPageSize}&skipCount={skip}", cancellationToken).ConfigureAwait(false);
            var added = 0;
            foreach (var row in page)
            {
                // Identity is Jid when present, else Id, matching how MapGroup picks the group id.
                var identity = string.IsNullOrWhiteSpace(row.Jid) ? row.Id : row.Jid;
                // Rows with no identity are skipped here as well as in MapGroup.
                if (string.IsNullOrWhiteSpace(identity) || !seen.Add(identity)) continue;
                rows.Add(row);
                added++;
            }

            // Stop on a short page, a page without new identities, or the page ceiling.
            if (page.Count < GroupPageSize || added == 0) break;
        }

        // Rows are mapped only after paging completes, so nothing is returned if any page fails.
        var result = rows
            .Select(MapGroup)
            .Where(x => x is not null)
            .Cast<ProviderGroup>()
            .ToArray();
        _logger.LogInformation(ProviderLogEvents.SessionOperationCompleted, "Provider session operation completed. ProviderOperation={ProviderOperation} ResultCount={ResultCount}", "GetGroups", result.Length);
        return result;
    }

    /// <summary>
    /// Reads one group page, retrying a failed read a few times with a short delay, and
    /// throws when no page could be read so a failure is not reported as an empty list.
    /// </summary>
    private async Task<List<GroupDto>> GetRequiredGroupPageAsync(string relativeUrl, CancellationToken cancellationToken)
    {
        // Delays are 200 ms after the first failure and 400 ms after the second; none follows the
        // last attempt.
        const int maximumAttempts = 3;
        for (var attempt = 1; attempt <= maximumAttempts; attempt++)
        {
            // Null here covers a rejected status, an expected transport failure, or a body that
            // deserialises to null.
            var result = await GetJsonAsync<List<GroupDto>>(relativeUrl, cancellationToken).ConfigureAwait(false);
            if (result is not null) return result;
            if (attempt < maximumAttempts)
                await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), cancellationToken).ConfigureAwait(false);
        }

        throw new HttpRequestException("Belritra group paging failed before the complete group list was received.");
    }

    public async Task<ProviderGroupDetails?> GetGroupAsync(string mobileNumber, string groupId, CancellationToken cancellationToken)
    {
        if (!TrySessionId(mobileNumber, out var id) || string.IsNullOrWhiteSpace(groupId)) return null;
        // The group id is trimmed and URL-escaped, so characters such as '@' in a JID do not break
        // the path.
        var dto = await GetJsonAsync<GroupDto>($"api/whatsapp/groups/{Uri.EscapeDataString(groupId.Trim())}?sessionId={id:D}", cancellationToken).ConfigureAwait(false);
        var group = MapGroup(dto);
        if (group is null) return null;

        // MapGroup returned non-null, which only happens for a non-null dto, so the null-forgiving
        // operator holds.
        var participants = (dto!.Participants ?? []).Select(x => new ProviderGroupParticipant(
                string.IsNullOrWhiteSpace(x.Jid) ? (x.Id ?? string.Empty) : x.Jid!,
                x.PhoneNumber,
                x.DisplayName,
                x.IsAdmin == true || !string.IsNullOrWhiteSpace(x.Admin),
                x.IsSuperAdmin == true))
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .ToArray();
        // The count is replaced with the filtered participant total, since MapGroup counted the
        // raw list including blank entries.
        return new ProviderGroupDetails(group with { ParticipantCount = participants.Length }, participants);
    }

    public Task<IReadOnlyList<ProviderContact>> GetContactsAsync(string mobileNumber, CancellationToken cancellationToken)
    {
        _ = TrySessionId(mobileNumber, out _);
        return Task.FromResult<IReadOnlyList<ProviderContact>>([]);
    }

    public Task<ProviderCustomerInfo?> GetCustomerInfoAsync(CancellationToken cancellationToken)
        => Task.FromResult<ProviderCustomerInfo?>(null);

    private async Task<bool> SessionActionAsync(string sessionId, string action, CancellationToken cancellationToken)
    {
        if (!TrySessionId(sessionId, out var id)) return false;
        // The action counts as done only when a 2xx reply deserialises to a non-null session; the
        // session contents are not inspected.
        var result = await SendJsonForDtoAsync<SessionDto>(HttpMethod.Post, $"api/whatsapp/sessions/{id:D}/{action}", null, cancellationToken).ConfigureAwait(false) is not null;
        LogOperation(action, result);
        return result;
    }

    /// <summary>
    /// GET without a body that never throws on a rejected status, so every failure the filter
    /// covers ends as null.
    /// </summary>
    private async Task<T?> GetJsonAsync<T>(string relativeUrl, CancellationToken cancellationToken) where T : class
        => await SendJsonForDtoAsync<T>(HttpMethod.Get, relativeUrl, null, cancellationToken).ConfigureAwait(false);

    private async Task<T?> SendJsonForDtoAsync<T>(HttpMethod method, string relativeUrl, object? payload, CancellationToken cancellationToken, bool throwOnHttpFailure = false) where T : class
    {
        try
        {
            // allowAutomaticRefresh lets the helper refresh the access token on the caller's
            // behalf before reporting an authentication failure.
            using var response = await _http.SendJsonAsync(method, relativeUrl, payload, allowAutomaticRefresh: true, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(ProviderLogEvents.SessionOperationFailed, "Provider HTTP operation was rejected. HttpMethod={HttpMethod} ResponseContract={ResponseContract} StatusCode={StatusCode}", method.Method, typeof(T).Name, (int)response.StatusCode);
                // This exception is not matched by the filter below, so it reaches the caller.
                if (throwOnHttpFailure) throw new ProviderSessionOperationException((int)response.StatusCode);
                return null;
            }
            // Success bodies are capped at 524288, larger than the 65536 used for token replies,
            // to hold lists and QR images.
            var body = await BelritraHttpSupport.ReadBoundedBodyAsync(response, cancellationToken, 524288).ConfigureAwait(false);
            return JsonSerializer.Deserialize<T>(body, BelritraJson.Options);
        }
        catch (Exception ex) when (IsExpectedTransportFailure(ex, cancellationToken))
        {
            LogTransportFailure($"{method.Method}:{typeof(T).Name}", ex);
            return null;
        }
    }

    private void LogOperation(string operation, bool succeeded, int? statusCode = null)
    {
        // statusCode is null unless the caller passes one; DeleteAsync is the only caller here
        // that does.
        if (succeeded) _logger.LogInformation(ProviderLogEvents.SessionOperationCompleted, "Provider session operation completed. ProviderOperation={ProviderOperation} StatusCode={StatusCode}", operation, statusCode);
        else _logger.LogWarning(ProviderLogEvents.SessionOperationFailed, "Provider session operation failed. ProviderOperation={ProviderOperation} StatusCode={StatusCode}", operation, statusCode);
    }

    private void LogTransportFailure(string operation, Exception exception)
        => _logger.LogWarning(ProviderLogEvents.SessionOperationFailed, exception, "Provider session transport operation failed. ProviderOperation={ProviderOperation} FailureType={FailureType}", operation, exception.GetType().Name);

    /// <summary>
    /// Caller-requested cancellation is excluded so it propagates; an OperationCanceledException
    /// with an uncancelled token, such as a timeout, is treated as a transport failure.
    /// </summary>
    private static bool IsExpectedTransportFailure(Exception exception, CancellationToken cancellationToken)
        => exception is ProviderAuthenticationRequiredException or HttpRequestException or JsonException ||
           (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    /// <summary>
    /// Trims before parsing; null, blank or non-GUID text yields false.
    /// </summary>
    private static bool TrySessionId(string? value, out Guid sessionId) => Guid.TryParse(value?.Trim(), out sessionId);

    /// <summary>
    /// An empty Id marks an unusable reply; null name and status become empty strings, while other
    /// fields pass through unchanged.
    /// </summary>
    private static ProviderWhatsAppSession? MapSession(SessionDto? dto)
        => dto is not null && dto.Id != Guid.Empty ? new ProviderWhatsAppSession(
            dto.Id, dto.Name ?? string.Empty, dto.Status ?? string.Empty, dto.PhoneNumber, dto.IsActive, dto.CreationTime, dto.LastSyncTime,
            dto.WebhookEnabled, dto.WebhookSyncPending) : null;

    private static ProviderGroup? MapGroup(GroupDto? dto)
    {
        if (dto is null) return null;
        // When Name is blank the group id also serves as its display name.
        var id = string.IsNullOrWhiteSpace(dto.Jid) ? dto.Id : dto.Jid;
        return string.IsNullOrWhiteSpace(id) ? null : new ProviderGroup(
            id!, string.IsNullOrWhiteSpace(dto.Name) ? id! : dto.Name!, dto.CanReceive, dto.IsReadOnly, dto.IsLocked, dto.IsAnnounce, dto.Participants?.Count ?? 0);
    }

    private static string? OAuthError(string body)
    {
        // Prefers error_description over error; a body that is not valid JSON yields null so the
        // caller uses its own message.
        try { var dto = JsonSerializer.Deserialize<OAuthErrorDto>(body, BelritraJson.Options); return dto?.ErrorDescription ?? dto?.Error; }
        catch (JsonException) { return null; }
    }

    private sealed record CreateSessionPayload(string Name, bool AutoStart, bool WebhookEnabled);
    private sealed record SetWebhookPayload(bool Enabled);
    /// <summary>
    /// Property names follow the OAuth token response fields (access_token, expires_in and so on)
    /// rather than the serializer options.
    /// </summary>
    private sealed class TokenDto
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("expires_in")] public int? ExpiresIn { get; set; }
        [JsonPropertyName("token_type")] public string? TokenType { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("scope")] public string? Scope { get; set; }
    }
    private sealed class OAuthErrorDto
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("error_description")] public string? ErrorDescription { get; set; }
    }

    private sealed class PagedSessionsDto
    {
        /// <summary>
        /// Defaults to an empty list so the LINQ in GetSessionsAsync does not need a null check on
        /// Items.
        /// </summary>
        public List<SessionDto> Items { get; set; } = [];
    }

    private sealed class SessionDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Status { get; set; }
        public string? PhoneNumber { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime? LastSyncTime { get; set; }
        /// <summary>
        /// Nullable so that an absent value stays distinct from false when passed on to the mapped
        /// session.
        /// </summary>
        public bool? WebhookEnabled { get; set; }
        public bool WebhookSyncPending { get; set; }
    }
    private sealed class QrDto
    {
        public string? QrCodeBase64 { get; set; }
        public string? Status { get; set; }
        public string? ErrorMessage { get; set; }
    }
    private sealed class GroupDto
    {
        public string? Id { get; set; }
        public string? Jid { get; set; }
        public string? Name { get; set; }
        public bool? IsReadOnly { get; set; }
        public bool? IsLocked { get; set; }
        public bool? IsAnnounce { get; set; }
        public List<GroupParticipantDto>? Participants { get; set; }
        /// <summary>
        /// Non-nullable, so an absent value arrives as false.
        /// </summary>
        public bool CanReceive { get; set; }
    }

    private sealed class GroupParticipantDto
    {
        public string? Id { get; set; }
        public string? Jid { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Admin { get; set; }
        /// <summary>
        /// Read together with Admin above; either one marks the participant as an admin.
        /// </summary>
        public bool? IsAdmin { get; set; }
        public bool? IsSuperAdmin { get; set; }
        public string? DisplayName { get; set; }
    }
}
