/*
 * Runs a launcher's account sign-in, session upkeep and entitlement checks, then publishes the
 * result as an immutable snapshot. Login opens a browser attempt and polls until it redeems into a
 * session. Sessions are persisted through the store and rotated when near expiry. Each account
 * check refreshes the cached tier, profile, membership and credit. All reads and writes of the
 * session happen while holding a one-slot semaphore: Run-based actions give up if it is taken,
 * while token and license calls wait for it. A separate policy screens profile display names and
 * avatar URLs.
 */
using System.Linq;
using System.Net.Http.Json;
using Parasites.PatchCore;

namespace Parasites.Accounts;

/// <summary>
/// Optional parts are filled by Set only when a session exists and the state allows them, so a
/// signed-out snapshot never carries a stale profile or tier.
/// </summary>
public sealed record AccountSnapshot(AccountState State, bool Busy = false, bool HasSession = false,
    string? Detail = null, AccountTier? Tier = null, AccountProfile? Profile = null,
    AccountMembership? Membership = null, SupporterCredit? SupporterCredit = null);

public static class LoginProof
{
    /// <summary>
    /// 32 random bytes encode to a 43-character string, the same shape IsSecret accepts.
    /// </summary>
    public static string Create() => Encode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    public static string Hash(string value) => Encode(System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Base64url without padding: 32 bytes give 44 Base64 characters ending in one '=', trimmed to
    /// 43. SHA-256 output is also 32 bytes, so Hash results are 43 characters too.
    /// </summary>
    static string Encode(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-')
        .Replace('/', '_');

    public static bool IsSecret(string value) => value is { Length: 43 }
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}

public sealed class AccountCoordinator : IDisposable
{
    readonly bool configured; ILauncherAccountApi api; IClientSessionStore store; ILoginBrowser browser;
    /// <summary>
    /// The gate serialises every use of the session fields below; pollDelay only paces login
    /// redemption polls.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1); readonly TimeProvider time; readonly TimeSpan pollDelay;
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-null only while LoginAsync is running, so CancelLogin is a no-op at any other time.
    /// </summary>
    CancellationTokenSource? loginCancellation;
    ClientSession? session; AccountTier? tier; AccountProfile? profile; AccountMembership? membership;
    SupporterCredit? supporterCredit;
    /// <summary>
    /// Expiry comparisons are skipped while a ServiceTimeProvider has not yet synchronised; with
    /// any other TimeProvider they always run.
    /// </summary>
    bool CanCheckExpiry => time is not ServiceTimeProvider authoritative || authoritative.Synchronized;
    public bool IsConfigured => configured;
    public string? VerifiedUserId { get; private set; }
    /// <summary>
    /// Incremented on each completed account check, even when the resulting state is Unknown, so
    /// callers can tell a fresh verification from an old one.
    /// </summary>
    public long VerificationGeneration { get; private set; }
    public AccountSnapshot Snapshot { get; private set; }
    public event EventHandler? Changed;

    public void CancelLogin() => loginCancellation?.Cancel();

    public AccountCoordinator(bool configured, ILauncherAccountApi api, IClientSessionStore store,
        ILoginBrowser browser, TimeProvider? clock = null, TimeSpan? pollInterval = null)
    {
        this.configured = configured; this.api = api; this.store = store; this.browser = browser;
        // A LauncherAccountApi supplies its own clock, which overrides the clock argument.
        time = api is LauncherAccountApi launcherApi ? launcherApi.Clock : clock ?? TimeProvider.System;
        this.pollDelay = pollInterval ?? TimeSpan.FromSeconds(3); Snapshot = new(configured
            ? AccountState.SignedOut : AccountState.NotConfigured);
    }

    /// <summary>
    /// Expired stored sessions are cleared and reported as ReauthRequired without contacting the
    /// service; otherwise a normal check runs.
    /// </summary>
    public Task InitializeAsync() => Run(async ct =>
    {
        session = await store.LoadAsync(ct);
        if (session is null) Set(AccountState.SignedOut);
        else if (CanCheckExpiry && session.ExpiresAt <= time.GetUtcNow())
        { await Forget(ct); Set(AccountState.ReauthRequired); }
        else await CheckCore(ct);
    });
    public Task CheckAsync() => Run(CheckCore);
    /// <summary>
    /// Forces a token rotation before the account call even when the access token is still fresh.
    /// </summary>
    public Task RefreshMembershipAsync() => Run(ct => CheckCore(ct, true));
    public Task<PublishedLicenseDocument> LicenseDocumentAsync(CancellationToken ct) => api.LicenseDocumentAsync(ct);
    public async Task<LicenseRegistration?> RecordLicenseAsync(string expectedUserId, LicenseSubmission receipt,
        CancellationToken ct)
    {
        // The 5-second cap covers waiting for the gate as well as the service call.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        linked.CancelAfter(TimeSpan.FromSeconds(5));
        await gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // No rotation happens here: an expired access token or a different verified user
            // simply yields null. These expiry checks ignore CanCheckExpiry.
            if (!configured || session is null || VerifiedUserId != expectedUserId
                || session.AccessExpiresAt <= time.GetUtcNow()
                || session.ExpiresAt <= time.GetUtcNow())
                return null;
            var registration = await api.RecordLicenseAsync(session.AccessToken, receipt, linked.Token)
                .ConfigureAwait(false);
            // A registration for any other user is rejected rather than returned.
            if (registration.UserId != expectedUserId) throw new AccountException("invalid_response");
            return registration;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Runs a download-service call with the current access token, rotating the session first when
    /// it is near expiry and once more when the service answers invalid_session or refresh_required.
    /// Without a usable session the call is refused with DownloadNotAuthorizedException.
    /// </summary>
    public async Task<T> AuthorizedAsync<T>(Func<string, CancellationToken, Task<T>> call, CancellationToken ct)
    {
        // At most one retry: the second call gets a freshly rotated token, and if it fails again
        // the exception propagates to the caller.
        var token = await AccessTokenAsync(false, ct);
        try { return await call(token, ct); }
        catch (AccountException ex) when (ex.Code is "invalid_session" or "refresh_required")
        { return await call(await AccessTokenAsync(true, ct), ct); }
    }
    async Task<string> AccessTokenAsync(bool rotate, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        await gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            if (!configured || session is null || CanCheckExpiry && session.ExpiresAt <= time.GetUtcNow())
                throw new Parasites.PatchCore.Installation.DownloadNotAuthorizedException();
            // Example: with 20 seconds of access lifetime left, now plus 30 seconds is past
            // expiry, so the token is rotated before being handed out.
            if (rotate || session.RefreshAttemptId is not null
                || (CanCheckExpiry && session.AccessExpiresAt <= time.GetUtcNow() + TimeSpan.FromSeconds(30)))
            {
                try { await Rotate(linked.Token); }
                catch (AccountException ex) when (ex.Code is "invalid_session" or "reauth_required")
                { throw new Parasites.PatchCore.Installation.DownloadNotAuthorizedException(); }
            }
            // Rotate either stores a new session through Persist or throws, so session is set
            // here.
            return session!.AccessToken;
        }
        finally { gate.Release(); }
    }

    public Task LoginAsync() => Run(async ct =>
    {
        // Drop any live session AND its local file before the browser opens, so an
        // unredeemed attempt left mid-way cannot leave the prior session on disk:
        // the next launch must start fully signed out.
        if (session is not null) await LogoutCore(ct);
        // Linked to the lifetime token, so disposal, CancelLogin and the 6-minute limit all end
        // the attempt.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cancel.CancelAfter(TimeSpan.FromMinutes(6));
        loginCancellation = cancel;
        try
        {
            // The verifier stays in memory; only its hash goes to BeginAsync, and the verifier
            // itself is presented on each redeem.
            string verifier = LoginProof.Create();
            LoginAttemptInfo attempt = await api.BeginAsync(LoginProof.Hash(verifier), cancel.Token);
            // Only a failure to launch the browser is `browser_failed`: BeginAsync broker/provider
            // errors must not be mislabelled as a browser problem.
            try { browser.Open(new Uri(attempt.BrowserUrl)); }
            catch (Exception) { throw new AccountException("browser_failed"); }
            Set(AccountState.WaitingForBrowser, true);
            // Polls every pollDelay (3 seconds by default) on the coordinator's clock until the
            // attempt's own expiry.
            while (time.GetUtcNow() < attempt.ExpiresAt)
            {
                await Task.Delay(pollDelay, time, cancel.Token);
                LoginPoll poll = await api.RedeemAsync(attempt.AttemptId, verifier, cancel.Token);
                // Four known error codes pass through; anything else becomes provider_unavailable,
                // which Run reports as Error.
                if (poll.Status == "failed") throw new AccountException(poll.Error is
                    "authorization_denied" or "reauth_required" or "expired_attempt" or "provider_configuration"
                    ? poll.Error! : "provider_unavailable");
                // Any status other than failed or complete means the user has not finished yet.
                if (poll.Status != "complete") continue;
                await Persist(poll.Session!, cancel.Token);
                await CheckCore(cancel.Token);
                return;
            }
            // Run maps this to SignedOut with the detail expired_attempt.
            throw new AccountException("expired_attempt");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only on CancelLogin or the 6-minute timeout; disposal cancels ct and lets
            // the exception reach Run, which swallows it.
            Set(session is null ? AccountState.SignedOut : AccountState.Unknown,
                detail: "login_cancelled");
        }
        finally { loginCancellation = null; }
    });
    public Task LogoutAsync() => Run(LogoutCore);

    /// <summary>
    /// Local state is cleared first, so the user is signed out even if revocation fails; errors
    /// other than AccountException still propagate to Run.
    /// </summary>
    async Task LogoutCore(CancellationToken ct)
    {
        var previous = session; await Forget(ct);
        if (previous is not null)
        {
            try
            {
                if (previous.AccessExpiresAt > time.GetUtcNow())
                    await api.LogoutAsync(previous.AccessToken, ct);
                else
                {
                    // An expired access token cannot authorise logout, so the refresh token is
                    // spent to obtain one first.
                    var refreshed = await api.RefreshAsync(previous.RefreshToken, ct);
                    await api.LogoutAsync(refreshed.AccessToken, ct);
                }
            }
            // A failed server revocation leaves it unconfirmed; record the local-only
            // logout honestly instead of claiming success. Still lands on SignedOut:
            // the user chose to log out, fail-closed.
            catch (AccountException)
            { Set(AccountState.SignedOut, detail: "logout_local_only"); return; }
        }
        Set(AccountState.SignedOut);
    }

    Task CheckCore(CancellationToken ct) => CheckCore(ct, false);
    /// <summary>
    /// Performs at most one Rotate per check: upfront when forced or near expiry, otherwise once on
    /// invalid_session or RefreshRequired.
    /// </summary>
    async Task CheckCore(CancellationToken ct, bool forceProviderRefresh)
    {
        if (session is null) { Set(AccountState.SignedOut); return; }
        if (CanCheckExpiry && session.ExpiresAt <= time.GetUtcNow()) { await Forget(ct); Set(AccountState.ReauthRequired); return; }
        Set(AccountState.Checking, busy: true);
        bool refreshed = false;
        if (forceProviderRefresh || session.RefreshAttemptId is not null
            || (CanCheckExpiry && session.AccessExpiresAt <= time.GetUtcNow() + TimeSpan.FromSeconds(30)))
        { await Rotate(ct); refreshed = true; }
        AccountInfo account;
        try { account = await api.AccountAsync(session.AccessToken, ct); }
        catch (AccountException ex) when (ex.Code == "invalid_session" && !refreshed)
        { await Rotate(ct); refreshed = true; account = await api.AccountAsync(session!.AccessToken, ct); }
        if (account.RefreshRequired && !refreshed)
        { await Rotate(ct); account = await api.AccountAsync(session!.AccessToken, ct); }
        // If RefreshRequired is still set after rotating, tier, membership and credit are all
        // cleared and the state becomes Unknown.
        tier = !account.RefreshRequired && account.Entitlement == "eligible" ? account.Tier : null;
        profile = account.Profile; VerifiedUserId = account.UserId; VerificationGeneration++;
        membership = !account.RefreshRequired && account.Entitlement != "reauth_required"
            ? account.Membership : null;
        supporterCredit = !account.RefreshRequired
            && account.Entitlement is "eligible" or "ineligible" ? account.SupporterCredit : null;
        Set(account.RefreshRequired ? AccountState.Unknown : account.Entitlement switch
        {
            "eligible" => AccountState.Eligible, "ineligible" => AccountState.Ineligible,
            "reauth_required" => AccountState.ReauthRequired, _ => AccountState.Unknown
        });
    }

    /// <summary>
    /// Two strategies depending on whether the service supports a recoverable refresh keyed by an
    /// attempt id.
    /// </summary>
    async Task Rotate(CancellationToken ct)
    {
        if (api.SupportsRecoverableRefresh)
        {
            int round = 0;
            // Round 0 reuses a still-pending refresh attempt id; a second round runs only
            // when the rotated access token is already close to expiry.
            while (round < 2)
            {
                var pending = session ?? throw new AccountException("invalid_session");
                // The attempt id is written to disk before the network call, so a later Rotate
                // sends the same id with the same refresh token.
                pending = pending with { RefreshAttemptId = pending.RefreshAttemptId ?? LoginProof.Create() };
                try { await store.SaveAsync(pending, ct); session = pending; }
                catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException
                    or UnauthorizedAccessException) { throw new AccountException("storage_failed"); }
                var next = await api.RefreshAsync(pending.RefreshToken, pending.RefreshAttemptId, ct);
                await Persist(next, ct);
                // Example: if the new access token has only 10 seconds left, a second round runs;
                // two such results end in unavailable, shown as Offline.
                if (next.AccessExpiresAt > time.GetUtcNow() + TimeSpan.FromSeconds(30)) return;
                round++;
            }
            throw new AccountException("unavailable");
        }
        // Without recoverable refresh the local session is cleared before refreshing, so a failed
        // refresh leaves the user signed out.
        var current = session ?? throw new AccountException("invalid_session");
        await Forget(ct); var rotated = await api.RefreshAsync(current.RefreshToken, ct); await Persist(rotated, ct);
    }
    async Task Persist(ClientSession value, CancellationToken ct)
    {
        // If durable storage fails (full disk, unwritable profile, protection error), the
        // refresh this method persists has already rotated the provider's refresh token
        // server-side, so the session cannot carry on in memory: forget it, try a single
        // best-effort revocation of the now-orphaned pair, and surface a typed failure
        // instead of leaking the raw IO/CryptographicException out of the account action.
        try { await store.SaveAsync(value, ct); session = value; }
        catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException
            or UnauthorizedAccessException)
        {
            session = null;
            try { await api.LogoutAsync(value.AccessToken, ct); } catch (AccountException) { }
            throw new AccountException("storage_failed");
        }
    }
    async Task Forget(CancellationToken ct)
    {
        // The store is cleared first; if ClearAsync throws, the in-memory fields are left as they
        // were.
        await store.ClearAsync(ct); session = null; VerifiedUserId = null; tier = null; profile = null;
        membership = null; supporterCredit = null;
    }
    async Task Run(Func<CancellationToken, Task> action)
    {
        // Not being configured wins over everything and never touches the gate.
        if (!configured) { Set(AccountState.NotConfigured); return; }
        // A zero timeout means a second action started while one is running returns at once
        // without changing state.
        if (!await gate.WaitAsync(0)) return;
        // The finally below clears the busy flag while keeping whatever state the action reached,
        // then releases the gate.
        try { Set(AccountState.Checking, busy: true); await action(lifetime.Token); }
        catch (AccountException ex)
        {
            // Sessions the service rejects are removed from disk before reporting; if that removal
            // fails the state is StorageError instead.
            if (ex.Code is "invalid_session" or "reauth_required")
            {
                try { await Forget(lifetime.Token); }
                catch (Exception) { Set(AccountState.StorageError); return; }
            }
            Set(ex.Code switch
            {
                "not_configured" => AccountState.NotConfigured,
                "invalid_session" or "reauth_required" => AccountState.ReauthRequired,
                "expired_attempt" or "authorization_denied" => AccountState.SignedOut,
                "unavailable" => AccountState.Offline,
                "storage_failed" => AccountState.StorageError,
                _ => AccountState.Error
            }, detail: ex.Code);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        { session = null; Set(AccountState.StorageError); }
        finally { if (Snapshot.Busy) Set(Snapshot.State); gate.Release(); }
    }
    /// <summary>
    /// Changed is raised synchronously on every call, including the intermediate Checking and
    /// WaitingForBrowser states.
    /// </summary>
    void Set(AccountState state, bool busy = false, string? detail = null)
    {
        Snapshot = new AccountSnapshot(state, busy, session is not null, detail,
            state == AccountState.Eligible && session is not null ? tier : null,
            session is not null ? profile : null,
            session is not null && state is AccountState.Eligible or AccountState.Ineligible
                or AccountState.Unknown ? membership : null,
            session is not null && state is AccountState.Eligible or AccountState.Ineligible
                ? supporterCredit : null);
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Cancelling lifetime makes in-flight Run actions end quietly through their cancellation
    /// catches.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); if (store is IDisposable disposable) disposable.Dispose(); }
}

public static partial class AccountProfilePolicy
{
    // Whole-host allowlist; credentials, non-default ports and fragments are rejected.
    [System.Text.RegularExpressions.GeneratedRegex(
        "^(?:c\\d+\\.patreon\\.com|(?:[a-z0-9-]+\\.)?patreonusercontent\\.com)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex AvatarHost();

    /// <summary>
    /// Only https on its default port, without user info or fragment and at most 2048 characters;
    /// IdnHost gives the ASCII form of the host for the regex.
    /// </summary>
    public static bool IsAvatarUrl(string? value)
    {
        if (value is null or { Length: 0 or > 2048 } || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length > 0
            || uri.Fragment.Length > 0) return false;
        return AvatarHost().IsMatch(uri.IdnHost);
    }
    /// <summary>
    /// The display name is trimmed and kept only at 1 to 128 characters, with no control characters
    /// or Unicode bidirectional embedding, override or isolate marks (U+202A to U+202E, U+2066 to
    /// U+2069). An invalid name or avatar is dropped on its own without discarding the other.
    /// </summary>
    public static AccountProfile? Sanitize(AccountProfile? profile) => profile is null ? null : new(
        profile.DisplayName is { } name && name.Trim() is { Length: > 0 and <= 128 } display
        && !name.Any(c => char.IsControl(c) || c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069')
            ? display : null,
        IsAvatarUrl(profile.AvatarUrl) ? profile.AvatarUrl : null);
}
