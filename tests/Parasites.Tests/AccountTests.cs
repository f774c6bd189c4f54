/*
 * Exercises the account layer against an in-process TestService, whose Routes dictionary maps
 * "METHOD path" keys to handler lambdas so each test scripts exactly the server replies it needs.
 * The login test drives AccountCoordinator through a fake browser, redemption polling and a
 * file-backed session store, then restarts and logs out on the same profile folder. Other tests
 * cover corrupt session files, refreshing the session once when a download call is refused,
 * recording the licence only for the verified user, conditional fetches of the supporters list,
 * and validation of the service status report.
 */
using System.Net;
using System.Text.Json;
using Parasites.Accounts;
using Parasites.PatchCore.Installation;

namespace Parasites.Tests;

public sealed class AccountTests
{
    /// <summary>
    /// Stands in for the real browser: instead of launching anything it passes the login URI to the
    /// callback, which lets a test decide from that URI whether the login counts as approved.
    /// </summary>
    sealed class ApprovingBrowser(Action<Uri> approve) : ILoginBrowser { public void Open(Uri uri) => approve(uri); }
    /// <summary>
    /// Builds the session payload that the login and refresh routes return. The caller supplies the
    /// access token so a route can later recognise it in an Authorization header; the refresh token
    /// is random, the access token expires in 15 minutes and the whole session in 30 days.
    /// </summary>
    static object Session(string access) => new { accessToken = access, refreshToken = LoginProof.Create(), accessExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15), expiresAt = DateTimeOffset.UtcNow.AddDays(30) };

    [Fact]
    public async Task Login_opens_the_browser_redeems_and_keeps_the_session_until_logout()
    {
        using var service = new TestService();
        // The attempt id ties the browser URL to approval, because approved flips only when the
        // browser is handed a URL ending with it; challenge is captured at login start so the
        // redeem route can check the verifier against it.
        var attempt = LoginProof.Create(); var approved = false; string? challenge = null;
        service.Routes["POST /v1/login/patreon"] = r =>
        {
            challenge = JsonDocument.Parse(r.Content!.ReadAsStream()).RootElement.GetProperty("challenge").GetString();
            return TestService.Json(new { attemptId = attempt, browserUrl = TestService.Origin + "oauth/patreon/start/" + attempt, expiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
        };
        service.Routes["POST /v1/login/redeem"] = r =>
        {
            var verifier = JsonDocument.Parse(r.Content!.ReadAsStream()).RootElement.GetProperty("verifier").GetString()!;
            // The verifier sent at redeem must hash to the challenge sent at login start, so the
            // client has to keep one verifier across both calls; a fresh verifier per call would
            // fail here.
            Assert.Equal(challenge, LoginProof.Hash(verifier));
            // Until the browser has seen the attempt URL, redeem answers "pending" with a null
            // session; the 10 ms pollInterval keeps any repeated redeem calls short.
            return TestService.Json(approved ? new { status = "complete", session = Session(LoginProof.Create()) } : new { status = "pending", session = (object?)null });
        };
        service.Routes["POST /v1/session/logout"] = _ => new HttpResponseMessage(HttpStatusCode.NoContent);
        var profile = Path.Combine(service.Folder, "profile");
        // The profile folder is shared with the restarted coordinator and the final store check,
        // which is what makes persistence observable.
        using var account = new AccountCoordinator(true, new LauncherAccountApi(TestService.Origin, service.Http()), new FileClientSessionStore(profile),
            new ApprovingBrowser(uri => approved = uri.AbsolutePath.EndsWith(attempt)), pollInterval: TimeSpan.FromMilliseconds(10));
        await account.InitializeAsync();
        Assert.Equal(AccountState.SignedOut, account.Snapshot.State);

        await account.LoginAsync();
        Assert.Equal((AccountState.Eligible, "tester"), (account.Snapshot.State, account.VerifiedUserId));
        // The second coordinator's browser never approves, so reaching Eligible proves the session
        // was written to the profile folder and reloaded by InitializeAsync rather than obtained
        // by a new login.
        using var restarted = new AccountCoordinator(true, new LauncherAccountApi(TestService.Origin, service.Http()), new FileClientSessionStore(profile), new ApprovingBrowser(_ => { }));
        await restarted.InitializeAsync();
        Assert.Equal(AccountState.Eligible, restarted.Snapshot.State);

        await restarted.LogoutAsync();
        Assert.Equal(AccountState.SignedOut, restarted.Snapshot.State);
        // A fresh store reading the same folder loads null, so logout removes the persisted
        // session as well as the in-memory state.
        Assert.Null(await new FileClientSessionStore(profile).LoadAsync(default));
    }

    [Fact]
    public async Task Empty_oversized_or_malformed_session_file_starts_signed_out()
    {
        using var service = new TestService();
        var profile = Directory.CreateDirectory(Path.Combine(service.Folder, "profile")).FullName;
        // Three bad file contents are tried: an empty file, 70000 spaces, and truncated JSON; each
        // must leave the coordinator SignedOut after InitializeAsync instead of throwing.
        foreach (var content in new[] { "", new string(' ', 70000), "{" })
        {
            // The session file is written straight into the profile folder under the name the
            // store reads, bypassing the store's own writer.
            File.WriteAllText(Path.Combine(profile, "account-session.dpapi"), content);
            using var account = new AccountCoordinator(true, new LauncherAccountApi(TestService.Origin, service.Http()), new FileClientSessionStore(profile), new ApprovingBrowser(_ => { }));
            await account.InitializeAsync();
            Assert.Equal(AccountState.SignedOut, account.Snapshot.State);
        }
    }

    [Fact]
    public async Task Download_call_rotates_the_session_once_and_is_refused_when_rotation_fails()
    {
        using var service = new TestService();
        using var account = await service.SignedInAsync();
        var fresh = LoginProof.Create();
        service.Routes["POST /v1/session/refresh"] = _ => TestService.Json(Session(fresh));
        // The channels route accepts only the token from the refresh reply and rejects every other
        // bearer as invalid_session, so a success proves the client refreshed and retried with the
        // new token.
        service.Routes["GET /v1/channels"] = r => r.Headers.Authorization!.Parameter == fresh
            ? TestService.Json(new { channels = new[] { "stable" } }) : TestService.Json(new { error = "invalid_session" }, HttpStatusCode.Unauthorized);
        // With only "stable" listed both flags are false; Assert.Single shows the refused call led
        // to exactly one refresh.
        Assert.Equal((false, false), await service.Downloads(account).GetChannelAccessAsync());
        Assert.Single(service.Calls, "POST /v1/session/refresh");

        // Now refresh fails too, so the client must give up with DownloadNotAuthorizedException
        // instead of retrying.
        service.Routes["GET /v1/channels"] = _ => TestService.Json(new { error = "invalid_session" }, HttpStatusCode.Unauthorized);
        service.Routes["POST /v1/session/refresh"] = _ => TestService.Json(new { error = "invalid_session" }, HttpStatusCode.Unauthorized);
        await Assert.ThrowsAsync<DownloadNotAuthorizedException>(() => service.Downloads(account).GetChannelAccessAsync());
    }

    [Fact]
    public async Task Licence_acceptance_is_recorded_only_for_the_verified_user()
    {
        using var service = new TestService();
        using var account = await service.SignedInAsync();
        // The document body travels base64-encoded as contentBase64; here it is the bytes of
        // "Terms".
        var text = Convert.ToBase64String("Terms"u8.ToArray());
        service.Routes["GET /v1/legal/document"] = _ => TestService.Json(new { version = "7", sha256 = "abc", language = "en-US", contentBase64 = text });
        service.Routes["POST /v1/legal/acceptance"] = _ => TestService.Json(new { userId = "tester", recordId = Guid.NewGuid().ToString(), receivedAtUtc = DateTimeOffset.UtcNow, documentVersion = "7", documentSha256 = "abc" });
        var document = await account.LicenseDocumentAsync(default);
        var receipt = new LicenseSubmission(document.Version, document.Sha256, document.Language, DateTimeOffset.UtcNow, "explicit", "test", "en-US");
        // The acceptance route answers for anyone, so the null for "someone-else" must come from
        // the coordinator comparing the user id with its verified user before returning a receipt.
        Assert.Null(await account.RecordLicenseAsync("someone-else", receipt, default));
        Assert.Equal("7", (await account.RecordLicenseAsync("tester", receipt, default))!.DocumentVersion);
    }

    [Fact]
    public async Task Supporters_reuse_the_cached_list_when_not_modified()
    {
        using var service = new TestService();
        // The first request carries no If-None-Match and gets the list with ETag "v1"; any later
        // request sending If-None-Match gets a bodiless 304.
        service.Routes["GET /v1/supporters"] = r => r.Headers.IfNoneMatch.Count > 0 ? new HttpResponseMessage(HttpStatusCode.NotModified)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = TestService.Json(new { entries = new[] { new { tier = "alpha", name = "Ann" } }, updatedAt = DateTimeOffset.UtcNow }).Content, Headers = { ETag = new("\"v1\"") } };
        var client = new SupportersClient(TestService.Origin, service.Http());
        var first = await client.RefreshAsync(default);
        // Assert.Same requires that a 304 yields the very same cached object instance, not a
        // re-parsed copy.
        Assert.Same(first, await client.RefreshAsync(default));
        Assert.Equal("Ann", first.Entries.Single().Name);
    }

    [Fact]
    public async Task Service_status_accepts_a_fresh_report_and_refuses_stale_or_inconsistent_ones()
    {
        using var service = new TestService();
        // The route lambda captures report by reference, so each reassignment below changes what
        // the next CheckAsync receives.
        object report = new { schema = 1, checkedAt = DateTimeOffset.UtcNow, api = "available", catalog = "available", storage = "available" };
        service.Routes["GET /health/status"] = _ => TestService.Json(report);
        var client = new ServiceStatusClient(TestService.Origin, service.Http());
        Assert.Equal("available", (await client.CheckAsync()).Storage);
        // A checkedAt ten minutes in the past is refused as stale with InvalidDataException.
        report = new { schema = 1, checkedAt = DateTimeOffset.UtcNow.AddMinutes(-10), api = "available", catalog = "available", storage = "available" };
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync());
        // A report whose api field says "unavailable" is likewise refused with
        // InvalidDataException rather than returned to the caller.
        report = new { schema = 1, checkedAt = DateTimeOffset.UtcNow, api = "unavailable", catalog = "available", storage = "available" };
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync());
    }
}
