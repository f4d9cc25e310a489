/*
 * Logs in to a provider with a session client built for the given base URL. On success it stores
 * the account metadata first, then the session tokens under the account id that step returns.
 * Blank arguments throw. A rejected login returns a result carrying a sanitized result code and
 * stores nothing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions; using System.Collections.Generic; using System.Linq; using System.Text.RegularExpressions;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.Threading; using System.Threading.Tasks;
namespace Cyrilia.WhatsApp.Application.Provider {
public sealed class ProviderLoginUseCase
{
    private IWhatsAppProviderSessionClientFactory _sessionClientFactory;
    private IProviderAccountStore _providerAccountStore;
    private IProviderSessionStore _providerSessionStore;
    private readonly ILogger<ProviderLoginUseCase> _logger;
    /// <summary>
    /// The logger is optional. A null logger becomes the no-op NullLogger, so the logging calls
    /// below never need a null check.
    /// </summary>
    public ProviderLoginUseCase(IWhatsAppProviderSessionClientFactory sessionClientFactory,IProviderAccountStore providerAccountStore,IProviderSessionStore providerSessionStore,ILogger<ProviderLoginUseCase> logger=null){
        _sessionClientFactory=sessionClientFactory;_providerAccountStore=providerAccountStore;_providerSessionStore=providerSessionStore;
        _logger=logger ?? NullLogger<ProviderLoginUseCase>.Instance; }
    public async Task<ProviderLoginUseCaseResult> ExecuteAsync(string providerCode,string baseUrl,string userName,string password,CancellationToken cancellationToken){
        if(string.IsNullOrWhiteSpace(providerCode)) throw new System.ArgumentException("Provider code is required.",nameof(providerCode));
        if(string.IsNullOrWhiteSpace(baseUrl)) throw new System.ArgumentException("Provider BaseUrl is required.",nameof(baseUrl));
        if(string.IsNullOrWhiteSpace(userName)) throw new System.ArgumentException("Provider username is required.",nameof(userName));
        // Unlike the other fields, the password is checked only for null or empty, so a
        // whitespace-only password passes.
        if(string.IsNullOrEmpty(password)) throw new System.ArgumentException("Provider password is required.",nameof(password));
        // Every log entry written during this call carries the operation name and the sanitized
        // provider code. The scope ends when the method returns.
        using var operationScope=_logger.BeginScope(new Dictionary<string,object>{["OperationName"]="Provider.Login",["ProviderCode"]=SafeProviderCode(providerCode)});
        _logger.LogInformation(ProviderLogEvents.LoginStarted,"Provider login started.");
        var login=await _sessionClientFactory.Create(baseUrl).LoginAsync(new ProviderLoginRequest(userName,password,true),cancellationToken).ConfigureAwait(false);
        // A login that reports success but returns no token is handled as a rejection.
        if(!login.Success || login.Token is null){
            _logger.LogWarning(ProviderLogEvents.LoginRejected,"Provider login was rejected. SafeResultCode={SafeResultCode}",SafeResultCode(login.RawResultCode));
            // A rejection is returned as a result rather than thrown. If the provider gives no
            // description, a generic message is used.
            return new ProviderLoginUseCaseResult(false,login.Description ?? "Provider login failed.",null,login.Customer,SafeResultCode(login.RawResultCode)); }
        // The stored metadata uses trimmed values. The returned id links the session saved next,
        // so this upsert must run first.
        var accountId=await _providerAccountStore.UpsertAsync(new ProviderAccountMetadata(providerCode.Trim(),baseUrl.Trim(),userName.Trim(),login.Customer),cancellationToken).ConfigureAwait(false);
        // A missing or non-positive expiry leaves no expiry. For example, 3600 gives now plus one
        // hour, while 0 gives null.
        System.DateTime? expiresUtc=null; if(login.Token.ExpiresInSeconds is int seconds && seconds>0) expiresUtc=System.DateTime.UtcNow.AddSeconds(seconds);
        await _providerSessionStore.SaveAsync(new StoredProviderSession(accountId,login.Token.AccessToken,login.Token.RefreshToken,login.Token.TokenType,login.Token.Scope,expiresUtc),cancellationToken).ConfigureAwait(false);
        // Only the account id and whether an expiry is known are logged, never token values.
        _logger.LogInformation(ProviderLogEvents.LoginSucceeded,"Provider login succeeded and protected session metadata was persisted. ProviderAccountId={ProviderAccountId} HasExpiry={HasExpiry}",accountId,expiresUtc.HasValue);
        return new ProviderLoginUseCaseResult(true,login.Description,accountId,login.Customer,null); }
    /// <summary>
    /// Blank input gives null. A trimmed value of at most 32 letters, digits, '-', '.' or '_' is
    /// returned as is, and anything else becomes UNSAFE_PROVIDER_CODE. For example, " AB-12 " gives
    /// "AB-12" and "a b" gives the placeholder.
    /// </summary>
    private static string SafeResultCode(string value){ return string.IsNullOrWhiteSpace(value)?null:value.Trim().Length<=32 && value.Trim().All(character=>char.IsLetterOrDigit(character)||character=='-'||character=='.'||character=='_')?value.Trim():"UNSAFE_PROVIDER_CODE"; }

    /// <summary>
    /// Applies the same character and length rule as SafeResultCode, but has no null case for blank
    /// input.
    /// </summary>
    private static string SafeProviderCode(string value){
        var safe=value.Trim();
        return safe.Length<=32 && safe.All(character=>char.IsLetterOrDigit(character)||character=='-'||character=='.'||character=='_')?safe:"UNSAFE_PROVIDER_CODE"; }
}
}
