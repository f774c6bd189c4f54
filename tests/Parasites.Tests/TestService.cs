/*
 * Test fixture: a temporary folder, releases published into it, and an in-memory HTTP handler that
 * answers the account, catalog and release routes each test sets up, so the launcher's own clients
 * run unchanged against it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Parasites.Accounts;
using Parasites.PatchCore;
using Parasites.PatchCore.Distribution;
using Parasites.PatchCore.Installation;
using Parasites.Stubs;

namespace Parasites.Tests;

/// <summary>
/// An in-memory HTTP service: SendAsync logs each request as "METHOD /path" in Calls, picks a
/// handler from Routes and otherwise answers 404 Not Found. Every client, account coordinator and
/// install engine built here shares this one handler, and Publisher writes under the same temporary
/// Folder. ServeReleases must run before clients request a release, because it adds that release's
/// manifest, delivery, grant and pack routes. Disposing the service deletes Folder.
/// </summary>
public sealed class TestService : HttpMessageHandler
{
    public static readonly Uri Origin = new("https://service.test/");
    /// <summary>
    /// Each instance gets its own new temporary directory, so tests never share files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("parasites-tests-").FullName;
    public Publisher Publisher { get; }
    public Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> Routes { get; } = new();
    public List<string> Calls { get; } = [];
    /// <summary>
    /// Expression-bodied, so each read calls Publisher.Trust again with the release key and the
    /// name "stub-release".
    /// </summary>
    public Dictionary<string, byte[]> ReleaseTrust => Publisher.Trust(Publisher.ReleaseKey, "stub-release");

    public TestService()
    {
        Publisher = new Publisher(Path.Combine(Folder, "data"));
        // A default account answer, so signing in succeeds; a test can replace it by assigning the
        // same key.
        Routes["GET /v1/account"] = _ => Json(new { userId = "tester", entitlement = "eligible", refreshRequired = false, confirmedAt = DateTimeOffset.UtcNow });
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The key ignores host and query, for example "GET /v1/account", and every request is
        // recorded, even one that gets a 404.
        var key = request.Method + " " + request.RequestUri!.AbsolutePath; Calls.Add(key);
        // Buffering lets a route handler read the body again after the client has sent it.
        if (request.Content is not null) await request.Content.LoadIntoBufferAsync(ct);
        // A key ending in '/' also matches any longer path it prefixes, such as the packs route;
        // among several matches the first in dictionary order wins.
        var route = Routes.Where(p => key == p.Key || p.Key.EndsWith('/') && key.StartsWith(p.Key)).Select(p => p.Value).FirstOrDefault();
        var response = route?.Invoke(request) ?? new HttpResponseMessage(HttpStatusCode.NotFound);
        response.RequestMessage = request; return response;
    }

    /// <summary>
    /// Passing false means disposing this client leaves the shared handler usable.
    /// </summary>
    public HttpClient Http() => new(this, false);
    /// <summary>
    /// The factory gives the download client a fresh handler each time that still routes back into
    /// this service.
    /// </summary>
    public ReleaseDownloadClient Downloads(AccountCoordinator account) => new(Origin, Http(), account, ReleaseTrust, () => new Forward(this));
    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = JsonContent.Create(value, options: new(JsonSerializerDefaults.Web)) };
    /// <summary>
    /// Raw bytes, such as a signed manifest, are served unchanged under a JSON content type.
    /// </summary>
    public static HttpResponseMessage Bytes(byte[] value) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(value) { Headers = { ContentType = new("application/json") } } };

    /// <summary>Writes a game folder with the given files (path, text) and returns it.</summary>
    public string Game(string name, params (string Path, string Text)[] files)
    {
        var folder = Path.Combine(Folder, "games", name);
        foreach (var (path, text) in files) { var file = Path.Combine(folder, path); Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file, text); }
        return folder;
    }

    /// <summary>Serves the release routes of every published release.</summary>
    public void ServeReleases(params PublishedRelease[] releases)
    {
        foreach (var release in releases)
        {
            var id = release.Info.Id;
            Routes[$"GET /v1/releases/{id}/manifest"] = _ => Bytes(release.Manifest);
            Routes[$"GET /v1/releases/{id}/delivery"] = _ => Bytes(release.Delivery);
            Routes[$"POST /v1/releases/{id}/grant"] = _ => Json(new { token = LoginProof.Create(), releaseId = id, fingerprint = release.Info.Fingerprint, expiresAt = DateTimeOffset.UtcNow.AddMinutes(4) });
            Routes[$"GET /releases/{id}/packs/"] = request =>
            {
                // The last path segment without its extension names the pack, which
                // DeliveryFormat.PackObjectKey maps to a file in the publisher's repository.
                var bytes = File.ReadAllBytes(Path.Combine(Publisher.Repository, DeliveryFormat.PackObjectKey(Path.GetFileNameWithoutExtension(request.RequestUri!.AbsolutePath))));
                // Exactly one range with both ends is required; the ends are inclusive, so bytes
                // 100–199 give a length of 100.
                var range = request.Headers.Range!.Ranges.Single(); var length = (int)(range.To!.Value - range.From!.Value + 1);
                // Content-Range gives the full file length, so the client can check where the
                // slice sits.
                return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(bytes, (int)range.From.Value, length) { Headers = { ContentRange = new(range.From.Value, range.To.Value, bytes.Length) } } };
            };
        }
    }

    /// <summary>An account client signed in with a saved session, checked against the service.</summary>
    public async Task<AccountCoordinator> SignedInAsync()
    {
        var store = new FileClientSessionStore(Path.Combine(Folder, "profile"));
        // The session is stored before the coordinator is created, so InitializeAsync finds it and
        // checks it against the account route.
        await store.SaveAsync(new ClientSession(LoginProof.Create(), LoginProof.Create(), DateTimeOffset.UtcNow.AddMinutes(15), DateTimeOffset.UtcNow.AddDays(30)), default);
        // With NoBrowser, any attempt to sign in through a browser throws and fails the test.
        var account = new AccountCoordinator(true, new LauncherAccountApi(Origin, Http()), store, new NoBrowser());
        await account.InitializeAsync(); return account;
    }

    public InstallEngine Engine(Action<InstallCheckpoint>? checkpoint = null) =>
        new(new InstallationStore(Path.Combine(Folder, "install")), ReleaseTrust, new ProcessGameActivity(), new VolumeDiskSpace(), checkpoint);

    /// <summary>
    /// An IOException while deleting is ignored, so a file still held open does not fail teardown.
    /// </summary>
    protected override void Dispose(bool disposing) { base.Dispose(disposing); try { Directory.Delete(Folder, true); } catch (IOException) { } }

    sealed class Forward(TestService service) : HttpMessageHandler
    { protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => new HttpMessageInvoker(service, false).SendAsync(request, ct); }
    sealed class NoBrowser : ILoginBrowser { public void Open(Uri uri) => throw new InvalidOperationException("No browser in this test."); }
}
