/*
 * Wraps a fixed HTTPS account service for the launcher: login start and redeem, session refresh,
 * account lookup, logout and license acceptance. Every public call goes through Send, which builds
 * the request and enforces a shared rate-limit window, a per-attempt timeout, a size cap and
 * error-code mapping. Each caller then checks the decoded body against strict shape and time
 * rules, throwing AccountException("invalid_response") on any mismatch. The retry window is
 * per-instance state written by one call and read by all later calls.
 */
using System.Net;
using System.Net.Http.Json;

namespace Parasites.Accounts;

/// <summary>Typed launcher account client.</summary>
public sealed class LauncherAccountApi : ILauncherAccountApi
{
    private readonly Uri origin;
    private readonly HttpClient http;
    private readonly ServiceTimeProvider time;
    /// <summary>
    /// Together with retryDelay this forms the rate-limit window set on a 429; while it is open,
    /// every Send fails before any network traffic.
    /// </summary>
    private long retryStarted;
    private TimeSpan retryDelay;
    internal TimeProvider Clock => time;
    public bool SupportsRecoverableRefresh => true;
    /// <summary>Creates a client for an exact account-service origin.</summary>
    public LauncherAccountApi(Uri origin, HttpClient http, TimeProvider? time = null)
    {
        // Path must be exactly "/" and user info, query and fragment must be empty, so combining
        // it with endpoint paths cannot carry extra components into requests.
        if (origin is not { IsAbsoluteUri: true, Scheme: "https", AbsolutePath: "/" } || origin.UserInfo.Length != 0 ||
            origin.Query.Length != 0 || origin.Fragment.Length != 0)
        { throw new ArgumentException("A fixed HTTPS origin is required.", nameof(origin)); }
        // With no provider given, the system clock is used; all expiry checks and the retry window
        // read time through this wrapper.
        this.origin = origin; this.http = http; this.time = new(time ?? TimeProvider.System);
    }
    /// <summary>Creates the hardened HTTP client.</summary>
    public static HttpClient CreateHttpClient(Func<HttpMessageHandler, HttpMessageHandler>? wrap = null)
    {
        // Redirects and cookies are off, response headers are limited to 16 KB, and pooled
        // connections are recycled every five minutes.
        SocketsHttpHandler inner = new()
        {
            AllowAutoRedirect = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(8),
            MaxResponseHeadersLength = 16, PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };
        // The optional wrap receives the socket handler and may return another handler to use
        // instead; the overall client timeout is 20 seconds.
        return new(wrap?.Invoke(inner) ?? inner) { Timeout = TimeSpan.FromSeconds(20) };
    }
    /// <inheritdoc />
    public async Task<LoginAttemptInfo> BeginAsync(string challenge, CancellationToken ct)
    {
        LoginAttemptInfo attempt = await Send<LoginAttemptInfo>(HttpMethod.Post, "v1/login/patreon",
            new { challenge }, null, ct, noContent: false, null, 16 * 1024);
        // The browser URL must equal origin plus "oauth/patreon/start/" plus the attempt id
        // exactly, and expiry must fall in the next ten minutes; a 15-minute expiry is rejected.
        if (!LoginProof.IsSecret(attempt.AttemptId) || !Uri.TryCreate(attempt.BrowserUrl, UriKind.Absolute, out Uri? fixedBrowserUrl) ||
            fixedBrowserUrl != new Uri(origin, "oauth/patreon/start/" + attempt.AttemptId) ||
            attempt.ExpiresAt <= Clock.GetUtcNow() || attempt.ExpiresAt > Clock.GetUtcNow() + TimeSpan.FromMinutes(10))
        { throw new AccountException("invalid_response"); }
        return attempt;
    }
    /// <inheritdoc />
    public async Task<LoginPoll> RedeemAsync(string attemptId, string verifier, CancellationToken ct)
    {
        LoginPoll poll = await Send<LoginPoll>(HttpMethod.Post, "v1/login/redeem", new { attemptId, verifier }, null, ct, noContent: false, null, 16 * 1024);
        // Only "complete" may carry a session, and it must carry a valid one; "pending" and
        // "failed" must have a null session.
        if (poll.Status is not ("pending" or "failed" or "complete") || (poll.Status == "complete" && !ValidSession(poll.Session, false)) ||
            (poll.Status != "complete" && poll.Session is not null))
        { throw new AccountException("invalid_response"); }
        return poll;
    }
    /// <inheritdoc />
    public async Task<ClientSession> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        ClientSession session = await Send<ClientSession>(HttpMethod.Post, "v1/session/refresh", new { refreshToken }, null, ct, noContent: false, null, 16 * 1024);
        if (!ValidSession(session))
        { throw new AccountException("invalid_response"); }
        return session;
    }
    /// <inheritdoc />
    public async Task<ClientSession> RefreshAsync(string refreshToken, string attemptId, CancellationToken ct)
    {
        // The attempt id is checked before sending, since it is placed in the X-Refresh-Attempt
        // header.
        if (!LoginProof.IsSecret(attemptId))
        { throw new AccountException("invalid_response"); }
        ClientSession session = await Send<ClientSession>(
            HttpMethod.Post, "v1/session/refresh", new { refreshToken }, null,
            ct, noContent: false, attemptId, 16 * 1024);
        // Unlike the plain refresh, an already expired access token is accepted here, but the
        // returned session must not itself carry a refresh attempt id.
        if (!ValidSession(session, allowExpiredAccess: true) || session.RefreshAttemptId is not null)
        { throw new AccountException("invalid_response"); }
        return session;
    }
    /// <inheritdoc />
    public async Task<AccountInfo> AccountAsync(string accessToken, CancellationToken ct)
    {
        AccountInfo account = await Send<AccountInfo>(HttpMethod.Get, "v1/account", null, accessToken, ct, noContent: false, null, 16 * 1024);
        // Tier ids must be printable ASCII without spaces ('!' to '~'); names reject control
        // characters and the Unicode bidirectional embedding, override and isolate characters. A
        // tier is only allowed when entitlement is "eligible" and no refresh is required.
        if (string.IsNullOrWhiteSpace(account.UserId) || account.UserId.Length > 128 ||
            account.Entitlement is not ("eligible" or "ineligible" or "unknown" or "reauth_required") ||
            account.ConfirmedAt > Clock.GetUtcNow() + TimeSpan.FromMinutes(1) ||
            (account.Tier is { } tier && (account.Entitlement != "eligible" ||
            account.RefreshRequired || string.IsNullOrWhiteSpace(tier.Id) ||
            tier.Id.Length > 128 || tier.Id.Any(static c => c is < '!' or > '~') ||
            string.IsNullOrWhiteSpace(tier.Name) || tier.Name.Length > 128 ||
            tier.Name.Any(static c => char.IsControl(c) || 
                c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069'))))
        { throw new AccountException("invalid_response"); }
        // A membership tier is only allowed for "paid" or "payment_issue", and any membership is
        // rejected when a refresh or reauthentication is pending.
        if (account.Membership is { } membership &&
            (account.RefreshRequired || account.Entitlement == "reauth_required" ||
             membership.Kind is not ("none" or "free" or "paid" or "payment_issue" or "unknown") ||
             (membership.Tier is { } entitledTier &&
              (membership.Kind is not ("paid" or "payment_issue") ||
               string.IsNullOrWhiteSpace(entitledTier.Id) || entitledTier.Id.Length > 128 ||
               entitledTier.Id.Any(static c => c is < '!' or > '~') ||
               string.IsNullOrWhiteSpace(entitledTier.Name) || entitledTier.Name.Length > 128 ||
               entitledTier.Name.Any(static c => char.IsControl(c) || 
                    c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069')))))
        { throw new AccountException("invalid_response"); }
        // Supporter credit needs a settled entitlement and an "alpha" or "beta" tier, with a name
        // of at most 80 characters.
        if (account.SupporterCredit is { } credit && (account.RefreshRequired ||
            account.Entitlement is not ("eligible" or "ineligible") ||
            credit.Tier is not ("alpha" or "beta") ||
            string.IsNullOrWhiteSpace(credit.Name) || credit.Name.Length > 80 ||
            credit.Name.Any(static c => char.IsControl(c) ||
                c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069')))
        { throw new AccountException("invalid_response"); }
        // Defense in depth: ignore persisted/hostile presentation metadata.
        return account with { Profile = AccountProfilePolicy.Sanitize(account.Profile) };
    }
    /// <inheritdoc />
    public async Task LogoutAsync(string accessToken, CancellationToken ct)
    { _ = await Send<System.Text.Json.JsonElement>(HttpMethod.Post, "v1/session/logout", null, accessToken, ct, noContent: true, null, 16 * 1024); }
    /// <inheritdoc />
    public async Task LogoutAllAsync(string accessToken, CancellationToken ct)
    { _ = await Send<System.Text.Json.JsonElement>(HttpMethod.Post, "v1/session/logout-all", null, accessToken, ct, noContent: true, null, 16 * 1024); }
    /// <summary>
    /// Both tokens must pass LoginProof.IsSecret, the session must outlive its access token, and it
    /// may not last more than 31 days from now; 40 days fails.
    /// </summary>
    private bool ValidSession(ClientSession? session, bool allowExpiredAccess = false)
        => session is not null && LoginProof.IsSecret(session.AccessToken) && LoginProof.IsSecret(session.RefreshToken) &&
        (allowExpiredAccess || session.AccessExpiresAt > Clock.GetUtcNow()) && session.ExpiresAt > Clock.GetUtcNow() &&
        session.ExpiresAt >= session.AccessExpiresAt && session.ExpiresAt <= Clock.GetUtcNow() + TimeSpan.FromDays(31);
    /// <inheritdoc />
    public async Task<LicenseRegistration> RecordLicenseAsync(string accessToken, LicenseSubmission receipt, CancellationToken ct)
    {
        LicenseRegistration result = await Send<LicenseRegistration>(
            HttpMethod.Post, "v1/legal/acceptance", receipt, accessToken, ct,
            noContent: false, null, 16 * 1024);
        // The receipt must echo the submitted document version and hash, carry a GUID record id,
        // and have a receipt time from 2020 on and no more than five minutes in the future.
        if (string.IsNullOrWhiteSpace(result.UserId) || result.UserId.Length > 128 ||
            !Guid.TryParse(result.RecordId, out _) || result.DocumentVersion != receipt.DocumentVersion ||
            result.DocumentSha256 != receipt.DocumentSha256 ||
            result.ReceivedAtUtc.Year < 2020 || result.ReceivedAtUtc > Clock.GetUtcNow() + TimeSpan.FromMinutes(5))
        { throw new AccountException("invalid_response"); }
        return result;
    }
    /// <inheritdoc />
    public Task<PublishedLicenseDocument> LicenseDocumentAsync(CancellationToken ct)
        => Send<PublishedLicenseDocument>(HttpMethod.Get, "v1/legal/document",
            null, null, ct, noContent: false, null, 128 * 1024);
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching for responses.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);
    private async Task<T> Send<T>(HttpMethod method, string path, object? body, string? bearer,
        CancellationToken ct, bool noContent = false, string? refreshAttempt = null,
        int maxBytes = 16 * 1024)
    {
        // Example: after a 429 with a 60-second window, any call 10 seconds later throws
        // "rate_limited" without sending.
        if (retryDelay > TimeSpan.Zero && time.GetElapsedTime(retryStarted) < retryDelay)
        { throw new AccountException("rate_limited"); }
        using CancellationTokenSource attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each attempt gets its own 20-second deadline on top of the caller's token; the catch
        // below tells the two apart.
        attemptCancellation.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            using HttpRequestMessage request = new(method, new Uri(origin, path));
            request.Headers.UserAgent.ParseAdd("THE-PARASITES-Launcher/0.2");
            request.Headers.Accept.ParseAdd("application/json");
            if (bearer is not null) { request.Headers.Authorization = new("Bearer", bearer); }
            if (refreshAttempt is not null) { request.Headers.Add("X-Refresh-Attempt", refreshAttempt); }
            if (body is not null) { request.Content = JsonContent.Create(body); }
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptCancellation.Token).ConfigureAwait(false);
            // A response whose request URI differs from the one built here is rejected.
            if (response.RequestMessage?.RequestUri != request.RequestUri)
            { throw new AccountException("invalid_response"); }
            // Headers go to the time wrapper before any status check, so 429 and error responses
            // reach it too.
            time.Observe(response.Headers);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // Retry-After delta wins, then its date minus now, else 30 seconds; the result is
                // clamped to 5 to 120 seconds, so a 2-second delta becomes 5 and a past date also
                // becomes 5.
                TimeSpan wait = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date is { } date ? date - time.GetUtcNow() : TimeSpan.FromSeconds(30));
                retryStarted = time.GetTimestamp(); retryDelay = TimeSpan.FromSeconds(Math.Clamp(wait.TotalSeconds, 5, 120));
                throw new AccountException("rate_limited");
            }
            // A 401 is reported as "invalid_session" without reading the body.
            if (response.StatusCode == HttpStatusCode.Unauthorized) { throw new AccountException("invalid_session"); }
            // Redirects are disabled in the handler, so any 3xx arriving here is treated as an
            // invalid response.
            if (response.StatusCode is >= HttpStatusCode.MultipleChoices and < HttpStatusCode.BadRequest)
            { throw new AccountException("invalid_response"); }
            // A declared length over the cap fails early; bodies without a length are capped by
            // the read loop below.
            if (response.Content.Headers.ContentLength is { } declared && declared > maxBytes)
            { throw new AccountException("invalid_response"); }
            // No-content endpoints succeed only on 204; another 2xx is rejected, while error
            // statuses fall through to error mapping.
            if (noContent && response.StatusCode == HttpStatusCode.NoContent) { return default!; }
            if (noContent && response.IsSuccessStatusCode) { throw new AccountException("invalid_response"); }
            await using Stream stream = await response.Content.ReadAsStreamAsync(attemptCancellation.Token).ConfigureAwait(false);
            using MemoryStream buffer = new();
            byte[] chunk = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(chunk, attemptCancellation.Token).ConfigureAwait(false)) > 0)
            {
                // With a 16384-byte cap, four full 4096-byte chunks fill it exactly and any
                // further byte throws.
                if (buffer.Length + read > maxBytes) { throw new AccountException("invalid_response"); }
                buffer.Write(chunk, 0, read);
            }
            // Error bodies are parsed for an "error" string; only listed codes are passed on,
            // others keep "unavailable" for 503 or "request_failed" otherwise, and a body that is
            // not JSON keeps the default.
            if (!response.IsSuccessStatusCode)
            {
                string error = response.StatusCode == HttpStatusCode.ServiceUnavailable ? "unavailable" : "request_failed";
                try
                {
                    using var failure = System.Text.Json.JsonDocument.Parse(buffer.ToArray());
                    if (failure.RootElement.TryGetProperty("error", out System.Text.Json.JsonElement code) &&
                        code.ValueKind == System.Text.Json.JsonValueKind.String)
                    { error = code.GetString() switch
                      {
                          "not_configured" => "not_configured",
                          "invalid_attempt" or "expired_attempt" => "expired_attempt",
                          "invalid_session" => "invalid_session",
                          "license_updated" => "license_updated",
                          _ => error
                      }; }
                }
                catch (System.Text.Json.JsonException) { }
                throw new AccountException(error);
            }
            // A body that decodes to null, such as the literal null, is treated as invalid.
            return System.Text.Json.JsonSerializer.Deserialize<T>(
                buffer.ToArray(), Json) ?? throw new AccountException("invalid_response");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new AccountException("unavailable"); }
        catch (HttpRequestException) { throw new AccountException("unavailable"); }
        catch (IOException) { throw new AccountException("unavailable"); }
        catch (System.Text.Json.JsonException) { throw new AccountException("invalid_response"); }
    }
}
