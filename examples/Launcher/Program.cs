/*
 * Example launcher: the program the bootstrapper starts from its slot. It joins the account, catalog,
 * release and installation parts, reports healthy to the bootstrapper once they are ready, and runs
 * typed commands, from its arguments (one command) or line by line from standard input. It reads its
 * origins, keys and folders from launcher-settings.json beside it; folders are relative to the
 * local application data folder.
 */
using System.Text.Json;
using Parasites.Accounts;
using Parasites.PatchCore;
using Parasites.PatchCore.Distribution;
using Parasites.PatchCore.Installation;
using Parasites.PatchCore.SelfUpdate;

// Builds each launcher part from launcher-settings.json and one shared HttpClient, initializes the
// account, and writes the health receipt when asked. It then runs its arguments as one command, or
// reads commands from standard input until end of input or a lone quit. Run turns each split line
// into calls, and any failure into a printed line and false. Installs go through Fetch, then
// Install, which begins a transaction and may seed it from a local folder, then Finish, which runs
// it; repair enters at Install and resume at Finish.
using var settings = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "launcher-settings.json")));
string Setting(string name) => settings.RootElement.GetProperty(name).GetString()!;
// SpecialFolderOption.Create makes the local application data folder when it is absent, and
// Path.Combine appends the setting to it; a rooted setting replaces that base instead.
string Folder(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Setting(name));
// Each releaseKeys property becomes Base64-decoded key bytes, and the catalog, the downloads and
// the install engine all get this same dictionary; invalid Base64 throws at startup.
var releaseKeys = settings.RootElement.GetProperty("releaseKeys").EnumerateObject().ToDictionary(p => p.Name, p => Convert.FromBase64String(p.Value.GetString()!));
// LauncherAccountApi's constructor throws unless this is an HTTPS root with no path, query,
// fragment or user info.
var origin = new Uri(Setting("accountOrigin")); var profile = Folder("profile"); var games = Folder("games");
Directory.CreateDirectory(profile); Directory.CreateDirectory(games);

var http = LauncherAccountApi.CreateHttpClient();
var api = new LauncherAccountApi(origin, http);
using var account = new AccountCoordinator(true, api, new FileClientSessionStore(profile), new SystemLoginBrowser());
var catalog = new CatalogClient(origin, http, releaseKeys, Path.Combine(profile, "catalog.signed.json"));
var downloads = new ReleaseDownloadClient(origin, http, account, releaseKeys, metadataCacheDirectory: Path.Combine(profile, "metadata"));
var engine = new InstallEngine(new InstallationStore(games), releaseKeys, new ProcessGameActivity(), new VolumeDiskSpace());
var status = new ServiceStatusClient(origin, http); var supporters = new SupportersClient(origin, http);
// Initialization completes before the health receipt is written, so if it throws, the launcher
// never reports healthy.
await account.InitializeAsync();
// With the variable unset, no receipt is written; otherwise the file gets the token from the
// companion variable and this process id.
var health = Environment.GetEnvironmentVariable("PARASITES_UPDATE_HEALTH_PATH");
if (health is not null)
    File.WriteAllBytes(health, JsonSerializer.SerializeToUtf8Bytes(new LauncherHealthReceipt(Environment.GetEnvironmentVariable("PARASITES_UPDATE_HEALTH_TOKEN")!, Environment.ProcessId), ManifestJson.Options));
Console.WriteLine($"Launcher in {AppContext.BaseDirectory} ready: {account.Snapshot.State}");

// Argument mode runs one command and exits 0 on success, or 1 on a failure or an unknown command.
if (args.Length > 0) return await Run(args) ? 0 : 1;
while (Console.ReadLine() is { } line)
{
    // Words are split on spaces with empty entries dropped, so in this loop no word, such as an
    // import folder, can contain a space.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Only the lone word quit stops the loop; quit with more words reaches Run and prints the
    // help.
    if (words is ["quit"]) break;
    if (words.Length > 0) await Run(words);
}
return 0;

// List patterns match exact word counts, so install with two names falls to default. The result is
// true on success and false after the help or a failure; every exception except
// OutOfMemoryException becomes one printed line.
async Task<bool> Run(string[] words)
{
    try
    {
        switch (words)
        {
            case ["login"]: await account.LoginAsync(); Console.WriteLine($"Account: {account.Snapshot.State} {account.VerifiedUserId}"); break;
            case ["account"]: await account.CheckAsync(); Console.WriteLine($"Account: {account.Snapshot.State} {account.VerifiedUserId} {account.Snapshot.Tier?.Name}"); break;
            case ["membership"]: await account.RefreshMembershipAsync(); Console.WriteLine($"Account: {account.Snapshot.State} {account.Snapshot.Membership?.Kind} {account.Snapshot.Membership?.Tier?.Name}"); break;
            case ["logout"]: await account.LogoutAsync(); Console.WriteLine($"Account: {account.Snapshot.State}"); break;
            case ["logout-all"]:
                // The server-wide revoke runs first, with the token the coordinator passes in; if
                // it throws, Run reports it and the local logout is skipped.
                await account.AuthorizedAsync(async (token, ct) => { await api.LogoutAllAsync(token, ct); return true; }, default);
                await account.LogoutAsync(); Console.WriteLine($"Account: {account.Snapshot.State}"); break;
            // Acceptance is recorded only when exactly one word, accept, follows; any other tail
            // just prints the document.
            case ["license", .. var accept]:
                var document = await account.LicenseDocumentAsync(default);
                Console.WriteLine(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(document.ContentBase64)));
                if (accept is ["accept"])
                {
                    var receipt = await account.RecordLicenseAsync(account.VerifiedUserId!, new LicenseSubmission(document.Version, document.Sha256, document.Language,
                        DateTimeOffset.UtcNow, "explicit", "example", "en-US"), default);
                    Console.WriteLine(receipt is null ? "Sign in to accept the licence." : $"Licence {receipt.DocumentVersion} accepted: {receipt.RecordId}");
                }
                break;
            case ["status"]: var s = await status.CheckAsync(); Console.WriteLine($"Service: api {s.Api}, catalog {s.Catalog}, storage {s.Storage} at {s.CheckedAt:u}"); break;
            case ["supporters"]: foreach (var credit in (await supporters.RefreshAsync(default)).Entries) Console.WriteLine($"{credit.Tier}: {credit.Name}"); break;
            case ["catalog"]:
                var snapshot = await catalog.RefreshAsync();
                foreach (var release in snapshot.Catalog.Releases) Console.WriteLine($"{release.Id} {release.Version} ({release.Channel}, {release.FullBytes} bytes)");
                foreach (var news in snapshot.Catalog.News) Console.WriteLine($"news {news.Id}: {CatalogFormat.Localize(news.Title, "en-US")}");
                break;
            case ["news", var id]:
                // Refreshes only when nothing is cached; Single throws when no news item has the
                // id, or when several share it.
                var item = (catalog.Cached ?? await catalog.RefreshAsync()).Catalog.News.Single(n => n.Id == id);
                var post = await catalog.ReadLinkedPostAsync(item.Url!, default); Console.WriteLine($"{post.Title}\n{post.Body}"); break;
            case ["channels"]: var access = await downloads.GetChannelAccessAsync(); Console.WriteLine($"Beta: {access.Beta}, privileged: {access.Privileged}"); break;
            case ["install" or "update", var id]: await Install(await Fetch(id), null); break;
            case ["import", var id, var folder]: await Install(await Fetch(id), Path.GetFullPath(folder)); break;
            // Repair sends the installed release through Install, which starts a new transaction.
            case ["repair"]: await Install(engine.InstalledRelease(), null); break;
            case ["resume"]:
                // Resume needs exactly one pending journal; with none or several, Single throws.
                var pending = Pending();
                await Finish(pending, engine.PendingRelease(pending)); break;
            case ["cancel"]: engine.Cancel(Pending()); Console.WriteLine("Pending installation cancelled."); break;
            case ["verify"]: var check = await engine.VerifyCurrentAsync(); Console.WriteLine($"Checked {check.CheckedBytes} bytes; damaged: {string.Join(", ", check.DamagedFiles)}"); break;
            case ["installed"]: Console.WriteLine($"{engine.Store.Current?.ReleaseId ?? "nothing"} at {engine.Store.LaunchPath()}"); break;
            // Enum.Parse ignores case, so the lower-case words from the help parse; an unknown
            // word throws into Run's handler.
            case ["cleanup", var retention]: Maintain(m => m.PlanCleanup(Enum.Parse<VersionRetention>(retention, true))); break;
            case ["uninstall", var saves]: Maintain(m => m.PlanUninstall(Enum.Parse<SaveRemovalPolicy>(saves, true))); break;
            case ["trim-cache", var limit]: var trim = engine.TrimCache(long.Parse(limit)); Console.WriteLine($"Cache: removed {trim.RemovedBlocks} blocks, {trim.RemainingBytes} bytes remain"); break;
            // Returning false makes argument mode exit with 1.
            default: Console.WriteLine("Commands: login, account, membership, license [accept], logout, logout-all, status, supporters, catalog, news <id>, channels, install|update <release>, import <release> <folder>, repair, resume, cancel, verify, installed, cleanup previous|currentonly|all, uninstall preserve|local|localandshared, trim-cache <bytes>, quit"); return false;
        }
        return true;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException) { Console.WriteLine($"{words[0]} failed: {ex.GetType().Name}: {ex.Message}"); return false; }
}

// Always refreshes the catalog instead of using the cache, so installs use the newest catalog; a
// missing or repeated id throws.
async Task<VerifiedRelease> Fetch(string id) => await downloads.GetReleaseAsync((await catalog.RefreshAsync()).Catalog.Releases.Single(r => r.Id == id));
string Pending() => engine.Store.Journals().Single(j => InstallationStore.IsPending(j.State)).TransactionId;

// Seeding needs the id that BeginAsync returns and completes before Finish starts the run; its
// counts show the bytes matched locally and those still to download.
async Task Install(VerifiedRelease release, string? localFolder)
{
    var id = await engine.BeginAsync(release, downloads);
    if (localFolder is not null)
    {
        var seeded = await LocalInstallImport.SeedCacheAsync(engine, id, localFolder);
        Console.WriteLine($"Imported {seeded.MatchedBytes} of {seeded.TargetBytes} bytes from {localFolder}; {seeded.MissingBytes} to download");
    }
    await Finish(id, release);
}

async Task Finish(string id, VerifiedRelease release)
{
    // The source and the control live for this run only and are disposed when it ends or throws.
    using var source = downloads.CreateSource(release); using var control = new InstallControl();
    var result = await engine.RunAsync(id, source, control);
    Console.WriteLine($"{release.Manifest.ReleaseId}: {result.State}, fetched {result.FetchedBytes} bytes, reused {result.ReusedBytes} bytes");
}

// A plan is run by the maintenance instance that made it.
void Maintain(Func<InstallationMaintenance, InstallationMaintenancePlan> preview)
{
    // The plan is printed and then executed straight away, with no confirmation in between.
    var maintenance = engine.CreateMaintenance(); var plan = preview(maintenance);
    Console.WriteLine($"{plan.Kind}: {plan.Files.Count} files, {plan.BytesToRemove} bytes; keeps {string.Join(", ", plan.PreservedPaths)}");
    var done = maintenance.Execute(plan);
    Console.WriteLine($"Removed {done.RemovedFiles} files, {done.RemovedBytes} bytes{(done.Uninstalled ? "; uninstalled" : "")}");
}
