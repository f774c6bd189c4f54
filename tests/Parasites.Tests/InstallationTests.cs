/*
 * Runs whole installs against releases published by the stub publisher and served by TestService.
 * InstallEngine works in two steps: BeginAsync checks a verified release against the installed
 * state and returns a transaction id, then RunAsync applies it from a source built by the download
 * client under an InstallControl. The tests cover updating and repairing, refusing rollbacks,
 * saves and conflicting sequences, the cross-instance operation lock, migrating records kept
 * inside the game folder, resuming from a journal after a crash, seeding the block cache from a
 * local copy, and trimming that cache.
 */
using Parasites.Accounts;
using Parasites.PatchCore.Installation;

namespace Parasites.Tests;

public sealed class InstallationTests
{
    /// <summary>
    /// The transaction id from BeginAsync must be handed to RunAsync; the source and control live
    /// only for that run and are disposed afterwards.
    /// </summary>
    static async Task<InstallResult> InstallAsync(InstallEngine engine, ReleaseDownloadClient downloads, Parasites.PatchCore.VerifiedRelease release)
    {
        var id = await engine.BeginAsync(release, downloads);
        using var source = downloads.CreateSource(release); using var control = new InstallControl();
        return await engine.RunAsync(id, source, control);
    }

    [Fact]
    public async Task Installs_a_release_then_updates_it_and_repairs_a_damaged_file()
    {
        using var service = new TestService();
        // Both releases carry an identical data/a.txt and differ only in Game.exe, with sequences
        // 1 and 2.
        var first = await service.Publisher.PublishAsync(service.Game("1", ("Game.exe", "game one"), ("data/a.txt", new string('a', 5000))), 1, DateTimeOffset.UtcNow);
        var second = await service.Publisher.PublishAsync(service.Game("2", ("Game.exe", "game two"), ("data/a.txt", new string('a', 5000))), 2, DateTimeOffset.UtcNow);
        service.ServeReleases(first, second);
        using var account = await service.SignedInAsync();
        var downloads = service.Downloads(account);
        var engine = service.Engine();

        Assert.Equal(InstallState.Completed, (await InstallAsync(engine, downloads, await downloads.GetReleaseAsync(first.Info))).State);
        Assert.Equal("game one", File.ReadAllText(engine.Store.LaunchPath()!));
        var update = await InstallAsync(engine, downloads, await downloads.GetReleaseAsync(second.Info));
        Assert.Equal(("release-2", InstallState.Completed), (engine.Store.Current!.ReleaseId, update.State));
        Assert.Equal("game two", File.ReadAllText(engine.Store.LaunchPath()!));

        // The game folder is taken as the directory of the launch executable.
        var data = Path.Combine(Path.GetDirectoryName(engine.Store.LaunchPath())!, "data", "a.txt");
        File.WriteAllText(data, "damaged");
        // Overwriting one file makes VerifyCurrentAsync report exactly that file, by its
        // forward-slash relative path.
        Assert.Equal(["data/a.txt"], (await engine.VerifyCurrentAsync()).DamagedFiles);
        // Repair is a reinstall of the currently installed release through the same Begin/Run
        // path, which restores the damaged file.
        await InstallAsync(engine, downloads, engine.InstalledRelease());
        Assert.Empty((await engine.VerifyCurrentAsync()).DamagedFiles);
        Assert.Equal(new string('a', 5000), File.ReadAllText(Path.Combine(Path.GetDirectoryName(engine.Store.LaunchPath())!, "data", "a.txt")));
    }

    [Fact]
    public async Task Older_or_conflicting_release_is_refused_as_rollback()
    {
        using var service = new TestService();
        var first = await service.Publisher.PublishAsync(service.Game("1", ("Game.exe", "one")), 1, DateTimeOffset.UtcNow);
        var second = await service.Publisher.PublishAsync(service.Game("2", ("Game.exe", "two")), 2, DateTimeOffset.UtcNow);
        service.ServeReleases(first, second);
        using var account = await service.SignedInAsync();
        var downloads = service.Downloads(account);
        var engine = service.Engine();
        await InstallAsync(engine, downloads, await downloads.GetReleaseAsync(second.Info));
        // Same sequence 2 as the installed release but different content, so it conflicts rather
        // than updates.
        var conflicting = await service.Publisher.PublishAsync(service.Game("2b", ("Game.exe", "other")), 2, DateTimeOffset.UtcNow);
        foreach (var refused in new[] { first, conflicting })
        {
            service.ServeReleases(refused);
            // The manifest still verifies, so the refusal comes from BeginAsync comparing the
            // sequence with the installed one: sequence 1 is lower, and 2b reuses 2.
            var error = await Assert.ThrowsAsync<InvalidDataException>(async () => await engine.BeginAsync(await downloads.GetReleaseAsync(refused.Info), downloads));
            Assert.Equal("Unauthorized rollback or conflicting sequence.", error.Message);
        }
    }

    [Fact]
    public void Operation_lock_refuses_a_second_holder_until_released()
    {
        using var service = new TestService();
        var store = service.Engine().Store;
        // A second store instance on the same root is refused with IOException while the first
        // lock is held, so the lock is not confined to one object.
        using (store.AcquireOperationLock())
            Assert.Throws<IOException>(() => new InstallationStore(store.Root).AcquireOperationLock());
        // After the lock is disposed it can be taken again.
        store.AcquireOperationLock().Dispose();
    }

    [Fact]
    public async Task Records_in_the_game_folder_move_beside_it_and_migrate_with_their_version()
    {
        using var service = new TestService();
        // A 1.5 million character file and an empty file check that content of both extremes
        // survives migration unchanged.
        var big = new string('m', 1_500_000);
        var release = await service.Publisher.PublishAsync(service.Game("1", ("Game.exe", "game"), ("data/big.pak", big), ("data/empty.txt", "")), 1, DateTimeOffset.UtcNow);
        service.ServeReleases(release);
        using var account = await service.SignedInAsync();
        var downloads = service.Downloads(account);
        var game = Path.Combine(service.Folder, "Games", "X");
        // The store is rooted directly in the game folder, so its records sit among the game
        // files.
        var legacy = new InstallEngine(new InstallationStore(game), service.ReleaseTrust, new ProcessGameActivity(), new VolumeDiskSpace());
        await InstallAsync(legacy, downloads, await downloads.GetReleaseAsync(release.Info));
        var version = legacy.Store.Current!.VersionId;

        // Opening with a separate metadata folder leaves the game directory where it was and keeps
        // the installed version id.
        var store = ManagedGameLayout.Open(game, new ProcessGameActivity(), Path.Combine(service.Folder, "metadata"));
        Assert.Equal((game, version), (store.GameDirectory, store.Current!.VersionId));
        Assert.Equal((big, ""), (File.ReadAllText(Path.Combine(game, "data", "big.pak")), File.ReadAllText(Path.Combine(game, "data", "empty.txt"))));
    }

    [Fact]
    public async Task Update_carries_saves_over_and_a_release_shipping_saves_is_refused()
    {
        using var service = new TestService();
        var first = await service.Publisher.PublishAsync(service.Game("1", ("Game.exe", "one")), 1, DateTimeOffset.UtcNow);
        var second = await service.Publisher.PublishAsync(service.Game("2", ("Game.exe", "two")), 2, DateTimeOffset.UtcNow);
        // Release 3 ships a file under Saved/, the folder that holds the user's saves.
        var shipsSaves = await service.Publisher.PublishAsync(service.Game("3", ("Game.exe", "three"), ("Saved/slot.sav", "theirs")), 3, DateTimeOffset.UtcNow);
        service.ServeReleases(first, second, shipsSaves);
        using var account = await service.SignedInAsync();
        var downloads = service.Downloads(account);
        var engine = service.Engine();
        await InstallAsync(engine, downloads, await downloads.GetReleaseAsync(first.Info));
        var save = Path.Combine(Path.GetDirectoryName(engine.Store.LaunchPath())!, "Saved", "slot.sav");
        // The save is created after install and belongs to no manifest.
        Directory.CreateDirectory(Path.GetDirectoryName(save)!); File.WriteAllText(save, "mine");

        await InstallAsync(engine, downloads, await downloads.GetReleaseAsync(second.Info));
        // The update to release 2 must leave the user's save untouched.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Path.GetDirectoryName(engine.Store.LaunchPath())!, "Saved", "slot.sav")));
        // A release that would ship its own saves is refused at BeginAsync, before anything is
        // written.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await engine.BeginAsync(await downloads.GetReleaseAsync(shipsSaves.Info), downloads));
    }

    [Fact]
    public async Task Interrupted_install_resumes_from_its_journal()
    {
        using var service = new TestService();
        var release = await service.Publisher.PublishAsync(service.Game("1", ("Game.exe", "game"), ("data/b.txt", new string('b', 9000))), 1, DateTimeOffset.UtcNow);
        service.ServeReleases(release);
        using var account = await service.SignedInAsync();
        var downloads = service.Downloads(account);
        // The checkpoint hook throws at FileVerified, simulating a crash mid-install and leaving
        // the journal pending.
        var crashing = service.Engine(point => { if (point == InstallCheckpoint.FileVerified) throw new IOException("crash"); });
        var verified = await downloads.GetReleaseAsync(release.Info);
        var id = await crashing.BeginAsync(verified, downloads);
        using (var source = downloads.CreateSource(verified)) using (var control = new InstallControl())
            await Assert.ThrowsAsync<IOException>(() => crashing.RunAsync(id, source, control));

        // A fresh engine on the same store stands for a launcher restart.
        var engine = service.Engine();
        var pending = engine.Store.Journals().Single(j => InstallationStore.IsPending(j.State));
        // PendingRelease rebuilds the release from the journal, so resuming needs no new
        // BeginAsync.
        using var resumed = downloads.CreateSource(engine.PendingRelease(pending.TransactionId)); using var again = new InstallControl();
        var result = await engine.RunAsync(pending.TransactionId, resumed, again);
        // Zero fetched bytes show that the resumed run downloaded nothing new.
        Assert.Equal((InstallState.Completed, 0L), (result.State, result.FetchedBytes));
    }

    [Fact]
    public async Task Local_import_seeds_the_cache_so_nothing_is_downloaded()
    {
        using var service = new TestService();
        var game = service.Game("1", ("Game.exe", "game"), ("data/c.txt", new string('c', 7000)));
        var release = await service.Publisher.PublishAsync(game, 1, DateTimeOffset.UtcNow);
        service.ServeReleases(release);
        using var account = await service.SignedInAsync();
        var downloads = service.Downloads(account);
        var engine = service.Engine(); var verified = await downloads.GetReleaseAsync(release.Info);
        var id = await engine.BeginAsync(verified, downloads);
        // The cache is seeded from the very folder the build was published from, so MissingBytes
        // of 0 means every needed block was found locally.
        var imported = await LocalInstallImport.SeedCacheAsync(engine, id, game);
        Assert.Equal(0, imported.MissingBytes);
        using var source = downloads.CreateSource(verified); using var control = new InstallControl();
        Assert.Equal(InstallState.Completed, (await engine.RunAsync(id, source, control)).State);
        // No request path contains "/packs/", so the run never fetched pack data from the service.
        Assert.DoesNotContain(service.Calls, c => c.Contains("/packs/"));
    }

    [Fact]
    public async Task Cache_trim_removes_blocks_above_the_limit()
    {
        using var service = new TestService();
        var release = await service.Publisher.PublishAsync(service.Game("1", ("Game.exe", "game"), ("data/d.txt", new string('d', 6000))), 1, DateTimeOffset.UtcNow);
        service.ServeReleases(release);
        using var account = await service.SignedInAsync();
        var downloads = service.Downloads(account);
        var engine = service.Engine();
        await InstallAsync(engine, downloads, await downloads.GetReleaseAsync(release.Info));
        // A limit of 0 bytes removes every cached block after the install, leaving nothing behind.
        var trimmed = engine.TrimCache(0);
        Assert.True(trimmed.RemovedBlocks > 0);
        Assert.Equal(0, trimmed.RemainingBytes);
    }
}
