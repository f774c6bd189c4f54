/*
 * Local stand-in for the outside services the launcher calls: the account service (with a plain
 * stand-in for the membership provider's sign-in, which approves every attempt for the test user
 * the stub was started with), the signed catalog and news, supporters, service status, the release
 * service with its download gateway, and the launcher self-update feed. It serves HTTPS on this
 * machine's loopback with a certificate it generates, and writes the origins and public keys into
 * the launcher settings files named on its command line.
 *
 *   --data DIR  --port N  --user NAME  --game FOLDER (repeat: releases 1, 2, ...)
 *   --launcher BUILD (repeat: launcher packages 1, 2, ...; the last is served)
 *   --untrusted-launcher (sign the served package with a key the launcher does not trust)
 *   --settings FILE (repeat)
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Parasites.Accounts;
using Parasites.PatchCore;
using Parasites.PatchCore.Distribution;
using Parasites.Stubs;

var options = args.Select((a, i) => (a, i)).Where(p => p.a.StartsWith("--")).ToLookup(p => p.a[2..], p => p.i + 1 < args.Length && !args[p.i + 1].StartsWith("--") ? args[p.i + 1] : "");
string One(string name, string fallback) => options[name].LastOrDefault() ?? fallback;
var data = Path.GetFullPath(One("data", ".stub-data")); var port = int.Parse(One("port", "5443")); var user = One("user", "test-user");
var origin = $"https://localhost:{port}/";
var publisher = new Publisher(data);
var started = DateTimeOffset.UtcNow.AddSeconds(-1);
var releases = new List<PublishedRelease>();
foreach (var game in options["game"]) releases.Add(await publisher.PublishAsync(game, releases.Count + 1, started));
var launchers = options["launcher"].ToArray();
var settings = new
{
    root = "TheParasites/Launcher", profile = "TheParasites/Profile", games = "TheParasites/Game", updateOrigin = origin, accountOrigin = origin,
    launcherKeys = new Dictionary<string, string> { ["stub-launcher"] = Publisher.PublicKey(publisher.LauncherKey) },
    releaseKeys = new Dictionary<string, string> { ["stub-release"] = Publisher.PublicKey(publisher.ReleaseKey) }
};
var settingsBytes = JsonSerializer.SerializeToUtf8Bytes(settings, new JsonSerializerOptions { WriteIndented = true });
foreach (var file in options["settings"].Append(Path.Combine(data, "launcher-settings.json")))
{ Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!); File.WriteAllBytes(file, settingsBytes); }
var launcher = launchers.Length == 0 ? null : publisher.PackLauncher(launchers[^1], launchers.Length, options.Contains("untrusted-launcher"), settingsBytes);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = LoadCertificate(data);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(certificate)));
var app = builder.Build();

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var attempts = new ConcurrentDictionary<string, (string Challenge, bool Approved, DateTimeOffset Expires)>();
var access = new ConcurrentDictionary<string, (string User, string Family, DateTimeOffset Expires)>();
var refresh = new ConcurrentDictionary<string, (string User, string Family, DateTimeOffset Expires)>();
var refreshAttempts = new ConcurrentDictionary<string, object>();
var grants = new ConcurrentDictionary<string, (string Release, DateTimeOffset Expires)>();
var supporters = new ConcurrentDictionary<string, string>(); supporters[user] = "alpha";
var licence = System.Text.Encoding.UTF8.GetBytes("Licence terms of the local stub service.\nUse the stub for testing on this machine only.\n");
var licenceHash = Convert.ToHexStringLower(SHA256.HashData(licence));
IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);
string? Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") ? h[7..] : null;
string? UserOf(HttpRequest r) => Bearer(r) is { } t && access.TryGetValue(t, out var s) && s.Expires > DateTimeOffset.UtcNow ? s.User : null;
object Issue(string who, string family)
{
    var now = DateTimeOffset.UtcNow; var session = new { accessToken = LoginProof.Create(), refreshToken = LoginProof.Create(), accessExpiresAt = now.AddMinutes(15), expiresAt = now.AddDays(30) };
    access[session.accessToken] = (who, family, session.accessExpiresAt); refresh[session.refreshToken] = (who, family, session.expiresAt); return session;
}
void Revoke(Func<(string User, string Family, DateTimeOffset Expires), bool> match)
{ foreach (var p in access.Where(p => match(p.Value))) access.TryRemove(p.Key, out _); foreach (var p in refresh.Where(p => match(p.Value))) refresh.TryRemove(p.Key, out _); }

// Account service.
app.MapPost("/v1/login/patreon", (JsonElement body) =>
{
    var id = LoginProof.Create(); var expires = DateTimeOffset.UtcNow.AddMinutes(5);
    attempts[id] = (body.GetProperty("challenge").GetString()!, false, expires);
    return Results.Json(new { attemptId = id, browserUrl = origin + "oauth/patreon/start/" + id, expiresAt = expires });
});
// Merely opening this link approves the attempt and returns a plain text page, with no sign-in or
// consent step. On Patreon's real authorization page, the member signs in and grants access before
// the browser is sent back with a code.
app.MapGet("/oauth/patreon/start/{id}", (string id) =>
{
    if (!attempts.TryGetValue(id, out var a) || a.Expires < DateTimeOffset.UtcNow) return Results.NotFound();
    attempts[id] = a with { Approved = true };
    return Results.Text($"Signed in as {user}. You can close this window.");
});
app.MapPost("/v1/login/redeem", (JsonElement body) =>
{
    var id = body.GetProperty("attemptId").GetString()!;
    if (!attempts.TryGetValue(id, out var a) || a.Expires < DateTimeOffset.UtcNow || LoginProof.Hash(body.GetProperty("verifier").GetString()!) != a.Challenge) return Error(400, "invalid_attempt");
    if (!a.Approved) return Results.Json(new { status = "pending" });
    attempts.TryRemove(id, out _); supporters.TryAdd(user, "alpha");
    return Results.Json(new { status = "complete", session = Issue(user, Guid.NewGuid().ToString("N")) });
});
app.MapPost("/v1/session/refresh", (HttpRequest request, JsonElement body) =>
{
    // A repeated refresh attempt ID gets the same answer, so a launcher that lost the reply can recover.
    var attempt = request.Headers["X-Refresh-Attempt"].ToString();
    if (attempt.Length > 0 && refreshAttempts.TryGetValue(attempt, out var earlier)) return Results.Json(earlier);
    if (!refresh.TryRemove(body.GetProperty("refreshToken").GetString() ?? "", out var s) || s.Expires < DateTimeOffset.UtcNow) return Error(401, "invalid_session");
    foreach (var p in access.Where(p => p.Value.Family == s.Family)) access.TryRemove(p.Key, out _);
    var session = Issue(s.User, s.Family); if (attempt.Length > 0) refreshAttempts[attempt] = session;
    return Results.Json(session);
});
app.MapPost("/v1/session/logout", (HttpRequest r) => Bearer(r) is { } t && access.TryGetValue(t, out var s) ? Do(() => Revoke(x => x.Family == s.Family)) : Error(401, "invalid_session"));
app.MapPost("/v1/session/logout-all", (HttpRequest r) => UserOf(r) is { } who ? Do(() => Revoke(x => x.User == who)) : Error(401, "invalid_session"));
static IResult Do(Action action) { action(); return Results.NoContent(); }
app.MapGet("/v1/account", (HttpRequest r) => UserOf(r) is { } who ? Results.Json(new
{
    userId = who, entitlement = "eligible", refreshRequired = false, confirmedAt = DateTimeOffset.UtcNow, tier = new { id = "alpha", name = "Alpha" },
    membership = new { kind = "paid", tier = new { id = "alpha", name = "Alpha" } }, supporterCredit = new { tier = "alpha", name = who }
}) : Error(401, "invalid_session"));
app.MapGet("/v1/legal/document", () => Results.Json(new { version = "2026-12", sha256 = licenceHash, language = "en-US", contentBase64 = Convert.ToBase64String(licence) }));
app.MapPost("/v1/legal/acceptance", (HttpRequest r, JsonElement body) =>
{
    if (UserOf(r) is not { } who) return Error(401, "invalid_session");
    if (body.GetProperty("documentVersion").GetString() != "2026-12" || body.GetProperty("documentSha256").GetString() != licenceHash) return Error(409, "license_updated");
    return Results.Json(new { userId = who, recordId = Guid.NewGuid().ToString(), receivedAtUtc = DateTimeOffset.UtcNow, documentVersion = "2026-12", documentSha256 = licenceHash });
});

// Catalog, news, supporters and status.
var catalog = CatalogFormat.Sign(new ReleaseCatalog(1, ReleaseCatalog.DocumentKind, "the-parasites", started.ToUnixTimeSeconds(), started, started.AddDays(30),
    [.. releases.Select(r => r.Info)], [.. releases.Select(r => new NewsInfo("news-" + r.Info.Id, started, new() { ["en-US"] = $"Version {r.Info.Version} is out" },
        new() { ["en-US"] = $"Release {r.Info.Id} can be installed." }, origin + "news/news-" + r.Info.Id))], new CatalogAppearance()), "stub-release", publisher.ReleaseKey);
app.MapGet("/v1/catalog", () => Results.Bytes(catalog, "application/json"));
app.MapGet("/news/{id}", (string id) => releases.FirstOrDefault(r => "news-" + r.Info.Id == id) is { } r
    ? Results.Json(new { id, publishedAt = started, title = $"Version {r.Info.Version} is out", body = $"Release {r.Info.Id} brings {r.Info.FullBytes} bytes of game files." }) : Results.NotFound());
app.MapGet("/v1/supporters", (HttpContext c) =>
{
    var body = JsonSerializer.SerializeToUtf8Bytes(new { entries = supporters.OrderBy(p => p.Key).Select(p => new { tier = p.Value, name = p.Key }), updatedAt = started }, json);
    var tag = "\"" + Convert.ToHexStringLower(SHA256.HashData(body))[..16] + "\"";
    c.Response.Headers.ETag = tag;
    return c.Request.Headers.IfNoneMatch.ToString() == tag ? Results.StatusCode(304) : Results.Bytes(body, "application/json");
});
app.MapGet("/health/status", () => Results.Json(new { schema = 1, checkedAt = DateTimeOffset.UtcNow, api = "available", catalog = releases.Count > 0 ? "available" : "missing", storage = releases.Count > 0 ? "available" : "unchecked" }));

// Release service and download gateway.
PublishedRelease? Find(string id) => releases.FirstOrDefault(r => r.Info.Id == id);
app.MapGet("/v1/channels", (HttpRequest r) => UserOf(r) is null ? Error(401, "invalid_session") : Results.Json(new { channels = new[] { "stable" }, privileged = false }));
app.MapGet("/v1/releases/{id}/manifest", (HttpRequest r, string id) => UserOf(r) is null ? Error(401, "invalid_session") : Find(id) is { } p ? Results.Bytes(p.Manifest, "application/json") : Results.NotFound());
app.MapGet("/v1/releases/{id}/delivery", (HttpRequest r, string id) => UserOf(r) is null ? Error(401, "invalid_session") : Find(id) is { } p ? Results.Bytes(p.Delivery, "application/json") : Results.NotFound());
app.MapPost("/v1/releases/{id}/grant", (HttpRequest r, string id) =>
{
    if (UserOf(r) is null) return Error(401, "invalid_session"); if (Find(id) is not { } p) return Results.NotFound();
    var token = LoginProof.Create(); var expires = DateTimeOffset.UtcNow.AddMinutes(4); grants[token] = (id, expires);
    return Results.Json(new { token, releaseId = id, fingerprint = p.Info.Fingerprint, expiresAt = expires });
});
bool Granted(HttpRequest r, string id) => Bearer(r) is { } t && grants.TryGetValue(t, out var g) && g.Release == id && g.Expires > DateTimeOffset.UtcNow;
app.MapGet("/releases/{id}/packs/{hash}.bin", (HttpRequest r, string id, string hash) =>
    !Granted(r, id) ? Results.StatusCode(401) : ManifestValidator.IsHash(hash) && Path.Combine(publisher.Repository, DeliveryFormat.PackObjectKey(hash)) is var pack && File.Exists(pack)
        ? Results.File(pack, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());
app.MapGet("/releases/{id}/blocks/{hash}", (HttpRequest r, string id, string hash) =>
    !Granted(r, id) ? Results.StatusCode(401) : ManifestValidator.IsHash(hash) && publisher.Objects.PathFor(hash) is var block && File.Exists(block)
        ? Results.File(block, "application/octet-stream") : Results.NotFound());

// Launcher self-update feed.
app.MapGet("/launcher-manifest.signed.json", () => launcher is null ? Results.NotFound() : Results.Bytes(launcher.Envelope, "application/json"));
app.MapGet("/releases/{id}/app/{**path}", (string id, string path) =>
{
    if (launcher is null || id != launcher.ReleaseId || path.Split('/').Any(s => s is "" or "." or "..")) return Results.NotFound();
    var file = Path.Combine(launcher.Folder, "app", path); return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
});

Console.WriteLine($"Stub services on {origin}: {releases.Count} release(s), launcher {(launcher is null ? "none" : launcher.ReleaseId)}; certificate {Path.Combine(data, "stub-cert.crt")}");
await app.RunAsync();

static X509Certificate2 LoadCertificate(string data)
{
    var pfx = Path.Combine(data, "stub-cert.pfx");
    if (!File.Exists(pfx))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); names.AddDnsName("localhost"); names.AddIpAddress(System.Net.IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build()); request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(data, "stub-cert.crt"), certificate.ExportCertificatePem());
    }
    return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}
