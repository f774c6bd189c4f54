/*
 * Tests the launcher self-update store: staging signed launcher packages into slots, activating a
 * slot by starting it and waiting for a health receipt, rolling back when the new launcher exits
 * first, refusing untrusted packages, uninstall cleanup and the default store's bootstrap wait.
 * FakeLauncher replaces real process starts and records every started file name in a static list.
 * The store's process factory decides per launch whether the fake reports healthy.
 */
using System.Diagnostics;
using System.Text.Json;
using Parasites.PatchCore;
using Parasites.PatchCore.SelfUpdate;

namespace Parasites.Tests;

public sealed class SelfUpdateTests
{
    /// <summary>A launcher that either reports healthy through the receipt it was handed, or exits at once.</summary>
    sealed class FakeLauncher : ILauncherUpdateProcess
    {
        /// <summary>
        /// Ids start above 40000 and are incremented atomically, so every fake process gets a
        /// distinct id.
        /// </summary>
        static int next = 40_000;
        /// <summary>
        /// A healthy fake writes a receipt holding the token from PARASITES_UPDATE_HEALTH_TOKEN and
        /// its own Id to the file named in PARASITES_UPDATE_HEALTH_PATH; an unhealthy one writes
        /// nothing and reports exited at once.
        /// </summary>
        public FakeLauncher(ProcessStartInfo info, bool healthy)
        {
            Started.Add(info.FileName); HasExited = !healthy;
            if (healthy && info.Environment.TryGetValue("PARASITES_UPDATE_HEALTH_PATH", out var path))
                File.WriteAllBytes(path!, JsonSerializer.SerializeToUtf8Bytes(new LauncherHealthReceipt(info.Environment["PARASITES_UPDATE_HEALTH_TOKEN"]!, Id), ManifestJson.Options));
        }
        /// <summary>
        /// Static and shared by every test in the class, so Started[^1] is the latest launch of any
        /// store.
        /// </summary>
        public static List<string> Started { get; } = [];
        public int Id { get; } = Interlocked.Increment(ref next);
        public long StartTimeUtcTicks { get; } = DateTime.UtcNow.Ticks;
        public bool HasExited { get; }
        public void Terminate() { }
        public void Dispose() { }
    }

    static string Package(TestService service, string name, int sequence, bool untrusted = false)
    {
        var build = service.Game("launcher-" + name, ("THE_PARASITES_Launcher", "launcher " + name));
        // The untrusted flag makes the publisher sign with a key the store does not trust.
        var package = service.Publisher.PackLauncher(build, sequence, untrusted, "{}"u8.ToArray());
        // The signed envelope is written beside the files so the folder is a complete package the
        // store can stage.
        File.WriteAllBytes(Path.Combine(package.Folder, "launcher-manifest.signed.json"), package.Envelope);
        return package.Folder;
    }

    [Fact]
    public async Task Bundled_launcher_is_staged_activated_and_started_again_on_the_next_run()
    {
        using var service = new TestService();
        var root = Path.Combine(service.Folder, "launcher");
        var trust = Parasites.Stubs.Publisher.Trust(service.Publisher.LauncherKey, "stub-launcher");
        var bundled = Package(service, "one", 1);
        // Copying the package into the store root mimics a launcher shipped with its own package
        // already in place.
        foreach (var file in Directory.EnumerateFiles(bundled, "*", SearchOption.AllDirectories))
        { var target = Path.Combine(root, Path.GetRelativePath(bundled, file)); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target); }
        var store = new LauncherUpdateStore(root, trust, info => new FakeLauncher(info, true));

        // The hot slot is built from the bundled copy and then activated through a healthy launch.
        var slot = await store.EnsureHotSlotInitializedAsync(default);
        var activation = await store.ActivateStableSlotAsync(slot, default);
        Assert.True(activation!.Healthy);
        Assert.Equal(("0.1.0", slot.Id), (store.Active!.Version, store.Active.Id));

        // A second run finds the same slot already active and reports "current" instead of
        // launching again.
        var again = await store.ActivateStableSlotAsync(await store.EnsureHotSlotInitializedAsync(default), default);
        Assert.Equal(("current", slot.Id), (again!.Reason, again.Active!.Id));
    }

    [Fact]
    public async Task Launcher_that_exits_before_reporting_healthy_is_rolled_back_and_untrusted_packages_are_refused()
    {
        using var service = new TestService();
        var trust = Parasites.Stubs.Publisher.Trust(service.Publisher.LauncherKey, "stub-launcher");
        var healthy = true;
        var store = new LauncherUpdateStore(Path.Combine(service.Folder, "launcher"), trust, info => new FakeLauncher(info, healthy));
        var first = await store.StageAsync(Package(service, "one", 1));
        await store.ActivateStableSlotAsync(first, default);
        // The untrusted package is refused at staging with a CryptographicException subtype.
        await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(() => store.StageAsync(Package(service, "evil", 2, untrusted: true)));

        // The factory lambda reads healthy at each launch, so from here on started launchers exit
        // immediately.
        healthy = false;
        var second = await store.StageAsync(Package(service, "two", 3));
        var result = await store.ActivateStableSlotAsync(second, default);
        // Activation reports unhealthy and Active falls back to the first slot.
        Assert.Equal((false, first.Id), (result!.Healthy, store.Active!.Id));
        // The last started path contains the first slot's id, so the rollback relaunched the
        // previous launcher.
        Assert.Contains(first.Id, FakeLauncher.Started[^1]);
    }

    [Fact]
    public async Task Uninstall_removes_the_launcher_files_of_a_real_store_and_keeps_foreign_ones()
    {
        using var service = new TestService();
        var trust = Parasites.Stubs.Publisher.Trust(service.Publisher.LauncherKey, "stub-launcher");
        var root = Path.Combine(service.Folder, "launcher"); var profile = Path.Combine(service.Folder, "profile");
        var store = new LauncherUpdateStore(root, trust, info => new FakeLauncher(info, true));
        await store.ActivateStableSlotAsync(await store.StageAsync(Package(service, "one", 1)), default);
        // Without the setup marker file the root is not accepted as a launcher install, and
        // Uninstall throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => LauncherOwnedCleanup.Uninstall(root, profile, trust, false));

        File.WriteAllText(Path.Combine(root, ".parasites-launcher-setup.ini"), "[Setup]\nProduct=the-parasites-launcher\n");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "mine");
        Directory.CreateDirectory(profile); File.WriteAllText(Path.Combine(profile, "catalog.signed.json"), "{}");
        // checkOnly counts what would go without deleting anything; the real run must then return
        // the same count.
        var counted = LauncherOwnedCleanup.Uninstall(root, profile, trust, false, checkOnly: true);
        Assert.True(Directory.Exists(Path.Combine(root, "slots")));
        Assert.Equal(counted, LauncherOwnedCleanup.Uninstall(root, profile, trust, false));
        Assert.False(Directory.Exists(Path.Combine(root, "slots")));
        Assert.False(File.Exists(Path.Combine(root, "launcher-state.json")));
        // Files the launcher does not own, such as notes.txt, stay, while the whole profile folder
        // is removed.
        Assert.True(File.Exists(Path.Combine(root, "notes.txt")));
        Assert.False(Directory.Exists(profile));
    }

    [Fact]
    public async Task Default_store_waits_when_the_feed_is_unreachable_and_nothing_is_installed()
    {
        using var service = new TestService();
        var settings = Path.Combine(service.Folder, "launcher-settings.json");
        // Port 1 on localhost is unreachable, and the root holds nothing installed.
        File.WriteAllText(settings, JsonSerializer.Serialize(new { root = Path.Combine(service.Folder, "launcher"), updateOrigin = "https://localhost:1/",
            launcherKeys = new Dictionary<string, string> { ["stub-launcher"] = Parasites.Stubs.Publisher.PublicKey(service.Publisher.LauncherKey) } }));
        var store = LauncherUpdateStore.CreateDefault(settings);
        // With no feed and no slot the store cannot start anything, so it asks the caller to wait
        // via LauncherBootstrapWaitRequiredException.
        await Assert.ThrowsAsync<LauncherBootstrapWaitRequiredException>(() => store.EnsureHotSlotInitializedAsync(default));
    }
}
