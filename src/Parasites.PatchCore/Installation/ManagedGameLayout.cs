/*
 * Finds where a game folder's install records live and moves older layouts into the per-user
 * metadata base. Open normalizes the folder and looks, in turn, at a marker inside the folder
 * itself, a per-user root reached from a legacy root, the per-user root named by InstallationId,
 * and a sibling legacy root; with none of these it starts a new store for an empty folder.
 * FinishOpen then takes the store's operation and activation locks. While a marker still exists at
 * the migration source, it runs Migrate, which copies metadata, moves transaction, version and
 * cache trees, reactivates the version and deletes the old records last.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Parasites.PatchCore.Installation;

public static class ManagedGameLayout
{
    internal const string MarkerName = ".parasites-install.json";

    public static string DefaultMetadataBase =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Parasite", "THE_PARASITES_Launcher", "installations");

    /// <summary>
    /// Upper-casing before hashing makes the id case-insensitive, so "C:\Games\X" and "c:\games\x"
    /// share one storage root.
    /// </summary>
    internal static string InstallationId(string gameDirectory)
    {
        return BlockStore.Hash(Encoding.UTF8.GetBytes(GamePath(gameDirectory).ToUpperInvariant()));
    }

    /// <summary>
    /// Normalizes every path this class compares: full path, no trailing separator. Paths starting
    /// with two backslashes and volume roots are refused, because GetDirectoryName of "C:\" is
    /// null; so this also throws for callers that only test a folder.
    /// </summary>
    static string GamePath(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || Path.GetDirectoryName(full) is null)
        {
            throw new InvalidDataException("Choose a game folder on a local volume.");
        }

        return full;
    }

    public static string StoragePath(string gameDirectory, string? metadataBase = null) =>
        SafePaths.Resolve(metadataBase ?? DefaultMetadataBase, InstallationId(gameDirectory));

    /// <summary>
    /// Older layout: records sat beside the game folder's parent, for example D:\Games\X maps to
    /// D:\Games\.parasites-data\&lt;id&gt;.
    /// </summary>
    internal static string LegacyStoragePath(string gameDirectory) =>
        SafePaths.Resolve(Path.GetDirectoryName(GamePath(gameDirectory)), ".parasites-data/" + InstallationId(gameDirectory));

    /// <summary>
    /// A bad marker throws from ReadGameDirectory rather than returning false; a schema 1 marker
    /// without a folder yields null and so counts as a non-match.
    /// </summary>
    public static bool IsGameDirectory(string path, string? metadataBase = null)
    {
        var game = GamePath(path);
        return new[] { StoragePath(game, metadataBase), LegacyStoragePath(game) }.Any(root =>
            File.Exists(Path.Combine(root, MarkerName)) &&
            string.Equals(ReadGameDirectory(root), game, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the recorded game folder only when the marker also fits where it sits, so a marker
    /// copied or moved to another root is rejected.
    /// </summary>
    internal static string? ReadGameDirectory(string root)
    {
        var marker = StateFiles.Read<Marker>(SafePaths.Resolve(root, MarkerName));
        if (marker.Product is not "the-parasites" || marker.Schema is not (1 or 2))
        {
            throw new InvalidDataException("Wrong installation root.");
        }

        var directory = marker.GameDirectory;
        if (directory is null)
        {
            if (marker.Schema is 2)
            {
                throw new InvalidDataException("Missing game folder.");
            }

            return null;
        }

        var game = GamePath(directory);
        // Schema 2 roots are named by the id of their game folder. Schema 1 roots are either the
        // legacy sibling path or the game folder itself, where records lived inside the game
        // directory.
        var expected = marker.Schema is 2
            ? Path.GetFileName(root).Equals(InstallationId(game), StringComparison.OrdinalIgnoreCase)
            : LegacyStoragePath(game).Equals(root, StringComparison.OrdinalIgnoreCase) || game.Equals(root, StringComparison.OrdinalIgnoreCase);
        // A recorded migration source must be the legacy path of the same game, so a per-user root
        // cannot claim another folder's old records.
        if (!expected || (marker.MigrationSource is not null && !marker.MigrationSource.Equals(LegacyStoragePath(game), StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Installation directory ownership mismatch.");
        }

        return game;
    }

    public static InstallationStore Open(string path, IGameActivity activity, string? metadataBase = null)
    {
        path = GamePath(path);
        // A linked game folder is never read as a records root, even if a marker can be seen
        // through the link.
        var linked = Path.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        InstallationStore? legacy = null;
        if (!linked && File.Exists(Path.Combine(path, MarkerName)))
        {
            var direct = new InstallationStore(path, null, false);
            // When the marker inside the folder does not describe the direct layout, it points to
            // the real game folder, and the rest of Open continues with that folder.
            if (direct.UsesDirectGameDirectory)
            {
                return FinishOpen(direct, activity);
            }

            legacy = direct;
            path = direct.GameDirectory;
        }

        // A folder named by a hash may be a legacy root already migrated. The per-user root with
        // that same name is used only if its marker records this exact path as its migration
        // source.
        if (ManifestValidator.IsHash(Path.GetFileName(path)))
        {
            var bridgeRoot = SafePaths.Resolve(metadataBase ?? DefaultMetadataBase, Path.GetFileName(path));
            if (File.Exists(Path.Combine(bridgeRoot, MarkerName)) &&
                StateFiles.Read<Marker>(Path.Combine(bridgeRoot, MarkerName)).MigrationSource?.Equals(path, StringComparison.OrdinalIgnoreCase) == true)
            {
                return FinishOpen(new InstallationStore(bridgeRoot, null, false), activity);
            }
        }

        var root = StoragePath(path, metadataBase);
        if (File.Exists(Path.Combine(root, MarkerName)))
        {
            return FinishOpen(new InstallationStore(root, null, false), activity);
        }

        var oldRoot = LegacyStoragePath(path);
        // A legacy store found inside the folder earlier takes precedence over the sibling root.
        legacy ??= File.Exists(Path.Combine(oldRoot, MarkerName)) ? new InstallationStore(oldRoot, null, false) : null;
        if (legacy is not null)
        {
            // While the game runs from the old layout, it is returned unmigrated and migration
            // waits for a later Open.
            if (activity.IsRunning(legacy.Root) || activity.IsRunningInFolder(path, false))
            {
                return legacy;
            }

            // Records inside the game folder are first moved out to the sibling legacy path. A
            // folder that holds anything besides these bookkeeping entries is left as it is.
            if (legacy.Root.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                HashSet<string> known = new(StringComparer.OrdinalIgnoreCase)
                {
                    MarkerName,
                    ".retained-saves.json",
                    "current.json",
                    "operation.lock",
                    "activation.lock",
                    "cache",
                    "versions",
                    "transactions",
                    "releases"
                };
                if (Directory.EnumerateFileSystemEntries(path).Any(p => !known.Contains(Path.GetFileName(p))))
                {
                    return legacy;
                }

                if (Path.Exists(oldRoot))
                {
                    throw new IOException("Migration destination is occupied.");
                }

                // The schema 1 marker now records the game folder, so after the move
                // ReadGameDirectory accepts it at the legacy path.
                using (legacy.AcquireOperationLock())
                using (legacy.AcquireActivationLock())
                {
                    StateFiles.Write(Path.Combine(path, MarkerName), new Marker("the-parasites", 1, path));
                }

                using (WindowsPathLease.Parent(oldRoot, true))
                {
                    WindowsPathLease.Move(path, oldRoot);
                }

                legacy = new InstallationStore(oldRoot, null, false);
            }

            var store = new InstallationStore(root, path, true);
            // The new marker is written before any data moves, so an interrupted migration is
            // resumed by the next Open through FinishOpen with the same source.
            StateFiles.Write(Path.Combine(root, MarkerName), new Marker("the-parasites", 2, path, legacy.Root));
            return FinishOpen(store, activity);
        }

        // Fresh installs need a missing or empty directory; the returned store gets no marker
        // here.
        SafePaths.RejectReparsePoints(path);
        if (File.Exists(path) || Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
        {
            throw new IOException("Choose an empty game directory.");
        }

        return new InstallationStore(root, path, true);
    }

    static InstallationStore FinishOpen(InstallationStore store, IGameActivity activity)
    {
        var marker = StateFiles.Read<Marker>(Path.Combine(store.Root, MarkerName));
        // Without a recorded source, the legacy path derived from the game folder is checked,
        // which picks up old records created beside an already migrated store.
        var source = marker.MigrationSource ?? LegacyStoragePath(store.GameDirectory);
        var old = File.Exists(Path.Combine(source, MarkerName)) ? new InstallationStore(source, null, false) : null;
        if (old is not null && (activity.IsRunning(old.Root) || activity.IsRunningInFolder(old.GameDirectory, false)))
        {
            return old;
        }

        // If anything runs from the new root, its game folder or its versions, maintenance is
        // skipped and the store is returned as is.
        if (activity.IsRunning(store.Root) || activity.IsRunningInFolder(store.GameDirectory, false) || activity.IsRunningInFolder(store.VersionsRoot, false))
        {
            return store;
        }

        // Both locks stay held until FinishOpen returns, covering migration, refresh and cleanup.
        using var operationLock = store.AcquireOperationLock();
        using var activationLock = store.AcquireActivationLock();
        store.FinishCacheRelocation();
        if (old is not null)
        {
            // Recording the source pins later resumes and ReadGameDirectory checks to this path.
            if (marker.MigrationSource is null)
            {
                StateFiles.Write(Path.Combine(store.Root, MarkerName), marker with { MigrationSource = source });
            }

            Migrate(old, store);
        }

        store.RefreshGameDirectory();
        store.RemoveEmptyWorkDirectories();
        return store;
    }

    static void Migrate(InstallationStore old, InstallationStore destination)
    {
        // Only old records of the same game folder in the sibling layout may be merged.
        if (!old.GameDirectory.Equals(destination.GameDirectory, StringComparison.OrdinalIgnoreCase) || old.UsesDirectGameDirectory)
        {
            throw new InvalidDataException("Wrong migration source.");
        }

        List<string> copied = new();

        // Copies one metadata file, or accepts an identical existing copy. The source is deleted
        // only after the whole migration succeeds, so a rerun after a crash finds equal bytes and
        // goes on.
        void CopyMetadata(string source, string target)
        {
            if (!File.Exists(source))
            {
                return;
            }

            var bytes = StateFiles.ReadBytes(source);
            if (File.Exists(target))
            {
                if (!bytes.AsSpan().SequenceEqual(StateFiles.ReadBytes(target)))
                {
                    throw new IOException("Migration metadata differs from the saved copy.");
                }
            }
            else
            {
                StateFiles.WriteBytes(target, bytes);
            }

            copied.Add(source);
        }

        using (old.AcquireOperationLock())
        using (old.AcquireActivationLock())
        {
            destination.PrepareWorkingDirectories();
            // The old current version wins; the destination's is the fallback when the old pointer
            // is already gone.
            var version = old.Current ?? destination.Current;
            // In a link layout the game folder is a link into a version directory, and that link
            // is removed before the version trees move.
            if (Path.Exists(old.GameDirectory) && File.GetAttributes(old.GameDirectory).HasFlag(FileAttributes.ReparsePoint))
            {
                if (version is null)
                {
                    throw new InvalidDataException("A game link without an active version cannot be migrated.");
                }

                WindowsPathLease.RemoveLegacyGameLink(old.GameDirectory, old.VersionDirectory(version.VersionId));
            }

            var journals = old.Journals();
            foreach (var journal in journals)
            {
                foreach (var name in new[] { "journal.json", "manifest.signed.json", "local-import.json" })
                {
                    CopyMetadata(old.TransactionFile(journal.TransactionId, name), destination.TransactionFile(journal.TransactionId, name));
                }

                foreach (var name in new[] { "files", "partials", "quarantine", "save-migration" })
                {
                    MoveTree(old.TransactionFile(journal.TransactionId, name), destination.TransactionFile(journal.TransactionId, name));
                }

                // Version directories are named by transaction id and move into the destination's
                // versions root.
                MoveTree(old.VersionDirectory(journal.TransactionId), SafePaths.Resolve(destination.VersionsRoot, journal.TransactionId));
            }

            var releaseRoot = SafePaths.Resolve(old.Root, "releases");
            if (Directory.Exists(releaseRoot))
            {
                foreach (var release in Directory.EnumerateFiles(releaseRoot))
                {
                    var name = Path.GetFileName(release);
                    // Only "<hash>.signed.json" files are taken; name[..^12] strips the 12
                    // characters of ".signed.json", so "ab12.signed.json" is tested as "ab12".
                    if (name?.EndsWith(".signed.json", StringComparison.Ordinal) == true &&
                        ManifestValidator.IsHash(name[..^12]))
                    {
                        CopyMetadata(release, SafePaths.Resolve(destination.Root, "releases/" + name));
                    }
                }
            }

            CopyMetadata(SafePaths.Resolve(old.Root, ".retained-saves.json"), SafePaths.Resolve(destination.Root, ".retained-saves.json"));

            // The old cache is pruned only when no journal is pending, since pending transactions
            // may still need cached blocks.
            if (!journals.Any(j => InstallationStore.IsPending(j.State)))
            {
                CacheMaintenance.Prune(old.CacheRoot, 0, new HashSet<string>());
            }

            MoveTree(old.CacheRoot, destination.CacheRoot);
            if (version is not null)
            {
                destination.Activate(version);
            }

            // Sources are deleted only after the trees moved and the version was activated. The
            // old marker goes last, so until then the next FinishOpen still finds the source and
            // reruns Migrate.
            foreach (var source in copied)
            {
                WindowsPathLease.DeleteFile(source);
            }

            var currentPath = SafePaths.Resolve(old.Root, "current.json");
            if (File.Exists(currentPath))
            {
                WindowsPathLease.DeleteFile(currentPath);
            }

            WindowsPathLease.DeleteFile(SafePaths.Resolve(old.Root, MarkerName));
        }

        // Lock files can only be deleted after the using blocks above release them; a non-empty
        // lock file is kept.
        foreach (var lockName in new[] { "operation.lock", "activation.lock" })
        {
            var path = SafePaths.Resolve(old.Root, lockName);
            if (File.Exists(path) && new FileInfo(path).Length == 0)
            {
                WindowsPathLease.DeleteFile(path);
            }
        }

        // The parent is the .parasites-data folder and is removed too once no other game's records
        // are left in it.
        InstallationStore.RemoveEmptyTree(old.Root, 0);
        var parent = Path.GetDirectoryName(old.Root);
        if (Directory.Exists(parent))
        {
            WindowsPathLease.TryDeleteEmptyDirectory(parent);
        }
    }

    /// <summary>
    /// Moves a directory tree and merges it into any existing destination. An equal file already
    /// there is accepted, and a different one throws.
    /// </summary>
    static void MoveTree(string source, string destination)
    {
        if (!Directory.Exists(source))
        {
            return;
        }

        SafePaths.RequireSeparateTrees(source, destination);
        SafePaths.RejectReparsePoints(source);
        SafePaths.RejectReparsePoints(destination);
        // A single directory move only works when the destination is missing and on the same
        // volume; the identity read first is passed along with the move.
        if (!Directory.Exists(destination) &&
            Path.GetPathRoot(source).Equals(Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase))
        {
            WindowsPathLease.MoveDirectory(source, destination, WindowsPathLease.ReadDirectoryIdentity(source));
            return;
        }

        using (WindowsPathLease.Directory(source, false))
        using (WindowsPathLease.Directory(destination))
        {
            foreach (var directory in Directory.EnumerateDirectories(source))
            {
                MoveTree(directory, Path.Combine(destination, Path.GetFileName(directory)));
            }

            foreach (var file in Directory.EnumerateFiles(source))
            {
                var target = SafePaths.Resolve(destination, Path.GetFileName(file));
                var identity = WindowsPathLease.ReadFileIdentity(file);
                // Files are streamed, since version trees hold game files of any size, empty ones
                // included.
                using (var input = WindowsPathLease.OpenReadable(file, false, false))
                {
                    if (File.Exists(target))
                    {
                        using var current = WindowsPathLease.OpenReadable(target, false, false);
                        if (current.Length != input.Length || !SHA256.HashData(current).AsSpan().SequenceEqual(SHA256.HashData(input)))
                        {
                            throw new IOException("Migration destination contains different files.");
                        }
                    }
                    else
                    {
                        StateFiles.WriteBytes(target, input);
                    }
                }

                // The source file is removed only if its identity still matches the one read
                // before copying.
                WindowsPathLease.DeleteFileIfUnchanged(file, identity, false);
            }
        }

        WindowsPathLease.TryDeleteEmptyDirectory(source);
    }

    /// <summary>
    /// Schema 1 markers may lack GameDirectory. Schema 2 markers must have it, and their
    /// MigrationSource names the old root being merged.
    /// </summary>
    internal sealed record Marker(string Product, int Schema, string? GameDirectory = null, string? MigrationSource = null);
}
