/*
 * Keeps the on-disk state of one installation rooted at a local directory. It checks or creates
 * the install marker, resolves where versions, transactions, releases, the active record and the
 * block cache live, and serializes work through lock files in the root. In the direct layout
 * (marker schema 2) the game folder sits outside the root, beside " - Update" and " - Previous
 * versions" folders; activation writes activation.json, renames folders, then records
 * game-location.json and current.json and deletes the intent, so RecoverActivation can finish an
 * interrupted swap later. Cache moves likewise record a pending destination before copying, then
 * flip the record, and FinishCacheRelocation prunes the leftover folder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Parasites.PatchCore.Installation;

/// <summary>The installation root; cache/ may live on a permitted other local volume, while transactions/current stay here.</summary>
public sealed class InstallationStore
{
    public InstallationStore(string root, string? gameDirectory = null, bool direct = false)
    {
        Root = Path.GetFullPath(root);
        // A leading double backslash marks a UNC network path, so only local volumes pass; the
        // check runs on the normalized path.
        if (Root.StartsWith("\\\\", StringComparison.Ordinal)) throw new InvalidDataException("A local volume is required.");
        SafePaths.RejectReparsePoints(Root);
        // The lease on the root is held until the constructor returns, covering the marker read or
        // write below.
        using var rootLease = WindowsPathLease.Directory(Root, true);
        string marker = SafePaths.Resolve(Root, ManagedGameLayout.MarkerName);
        if (File.Exists(marker))
        {
            var existing = StateFiles.Read<ManagedGameLayout.Marker>(marker);
            if (existing.Product != "the-parasites" || existing.Schema is not (1 or 2)) throw new InvalidDataException("Wrong installation root.");
        }
        else
        {
            // An unmarked root is adopted only when it is missing or empty, so an existing folder
            // with other content is never claimed.
            if (Directory.Exists(Root) && Directory.EnumerateFileSystemEntries(Root).Any())
                throw new InvalidDataException("Choose a new empty installation directory.");
            // With a game directory given, the root must be that game's expected storage: in
            // direct mode its last segment must equal the installation ID, otherwise the whole
            // path must equal the legacy storage path, both compared case-insensitively.
            if (gameDirectory is not null && !(direct
                ? Path.GetFileName(Root).Equals(ManagedGameLayout.InstallationId(gameDirectory), StringComparison.OrdinalIgnoreCase)
                : ManagedGameLayout.LegacyStoragePath(gameDirectory).Equals(Root, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Wrong game storage path.");
            // Schema 2 records the direct layout and schema 1 the legacy one; the read below
            // depends on this number.
            StateFiles.Write(marker, new ManagedGameLayout.Marker("the-parasites", direct ? 2 : 1, gameDirectory, null));
        }
        // Falls back to the root itself when no game directory is recorded, which makes
        // RefreshGameDirectory return early.
        GameDirectory = ManagedGameLayout.ReadGameDirectory(Root) ?? Root;
        // The marker is read again so a freshly written and an existing marker decide the layout
        // the same way.
        UsesDirectGameDirectory = StateFiles.Read<ManagedGameLayout.Marker>(marker).Schema == 2;
        if (UsesDirectGameDirectory)
        {
            // Before any work, the root, game folder, update folder and previous-versions folder
            // must be separate trees, existing work folders must match their recorded identities,
            // and previous versions are made visible again.
            SafePaths.RequireSeparateTrees(Root, GameDirectory, WorkRoot, VersionsRoot);
            ValidateWorkingDirectories();
            RestorePreviousVersionsVisibility();
        }
    }

    public string Root { get; }
    public string GameDirectory { get; }
    public bool UsesDirectGameDirectory { get; }
    private string CacheLocationFile => SafePaths.Resolve(Root, "cache-location.json");
    private string DefaultCacheRoot => SafePaths.Resolve(Root, "cache");
    /// <summary>A foreign cache folder must prove ownership with an exact marker. Legacy root cache folders remain valid without one.</summary>
    private string CacheOwnerId => BlockStore.Hash(System.Text.Encoding.UTF8.GetBytes(Root.ToUpperInvariant()));
    /// <summary>
    /// Without cache-location.json the cache is root/cache; otherwise the recorded Current is
    /// revalidated on every read, so an edited record or a replaced folder throws instead of
    /// redirecting block writes.
    /// </summary>
    public string CacheRoot {
        get
        {
            var read = ReadCacheLocation();
            return read is null ? DefaultCacheRoot : ValidateCacheRoot(read.Current);
        }
    }
    /// <summary>
    /// Direct-mode folders are named by suffixing the game path, e.g. game folder "D:\Games\X"
    /// gives "D:\Games\X - Previous versions" and "D:\Games\X - Update"; in the legacy layout
    /// versions live under the root and the work root is the root.
    /// </summary>
    public string VersionsRoot => UsesDirectGameDirectory ? GameDirectory + " - Previous versions" : SafePaths.Resolve(Root, "versions");
    public string WorkRoot => UsesDirectGameDirectory ? GameDirectory + " - Update" : Root;
    /// <summary>
    /// Current is the live cache; Pending is set while a copy runs and Previous once it has
    /// finished. FinishCacheRelocation prunes whichever is set and rewrites the record with Current
    /// alone.
    /// </summary>
    private sealed record CacheLocation(string Current, string? Previous = null, string? Pending = null);
    private sealed record CacheOwner(string Installation);
    private CacheLocation? ReadCacheLocation() => File.Exists(CacheLocationFile) ? StateFiles.Read<CacheLocation>(CacheLocationFile) : null;
    /// <summary>
    /// Returns the normalized path or throws. The default folder needs no further checks; any other
    /// folder must be named by the owner ID inside "The Parasites - Downloads", stay apart from the
    /// installation trees, and hold an owner file naming this installation.
    /// </summary>
    private string ValidateCacheRoot(string path)
    {
        // Relative and UNC paths are rejected before normalizing, so a path cannot become local
        // only through resolution.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith("\\\\", StringComparison.Ordinal))
            throw new InvalidDataException("A local cache folder is required.");
        path = Path.GetFullPath(path);
        SafePaths.RejectReparsePoints(path);
        if (path.Equals(DefaultCacheRoot, StringComparison.OrdinalIgnoreCase)) return path;
        if (Path.GetFileName(path) != CacheOwnerId || Path.GetFileName(Path.GetDirectoryName(path)) != "The Parasites - Downloads")
            throw new InvalidDataException("Invalid cache location.");
        RequireSeparateCache(path);
        // The owner ID is the hash of the upper-cased root path, so the same root matches
        // regardless of letter case.
        if (StateFiles.Read<CacheOwner>(SafePaths.Resolve(path, ".parasites-cache.json")).Installation != CacheOwnerId)
            throw new InvalidDataException("Cache belongs to another installation.");
        return path;
    }
    private void RequireSeparateCache(string path)
    {
        // A foreign cache may not overlap the root, game folder, update folder or previous
        // versions, so pruning a cache folder stays outside those trees.
        foreach (string tree in new[] { Root, GameDirectory, WorkRoot, VersionsRoot })
            SafePaths.RequireSeparateTrees(path, tree);
    }
    /// <summary>Move committed reusable blocks into a new cache volume. Transactions and installed files never move.</summary>
    public async Task ChangeCacheDirectoryAsync(string selectedDirectory, CancellationToken ct = default)
    {
        // Same locality rule as ValidateCacheRoot, applied before the chosen folder is extended.
        if (!Path.IsPathFullyQualified(selectedDirectory) || selectedDirectory.StartsWith("\\\\", StringComparison.Ordinal))
            throw new InvalidDataException("Choose a local cache folder.");
        // The cache always goes to "The Parasites - Downloads/<owner ID>" below the chosen folder,
        // which is the exact shape ValidateCacheRoot requires.
        string destination = SafePaths.Resolve(Path.GetFullPath(selectedDirectory), "The Parasites - Downloads/" + CacheOwnerId);
        RequireSeparateCache(destination);
        // Serializes this move with other holders of the operation lock; an earlier interrupted
        // move is then completed, so CacheRoot names one settled source.
        using var gate = AcquireOperationLock();
        FinishCacheRelocation();
        string source = CacheRoot;
        // Choosing the current location again changes nothing.
        if (source.Equals(destination, StringComparison.OrdinalIgnoreCase)) return;
        SafePaths.RequireSeparateTrees(source, destination);
        using var destinationLease = WindowsPathLease.Directory(destination, true);
        string ownerFile = SafePaths.Resolve(destination, ".parasites-cache.json");
        // A folder without an owner file must be empty before it is claimed; one with an owner
        // file passes only if the validation below finds this installation's ID.
        if (!File.Exists(ownerFile))
        {
            if (Directory.EnumerateFileSystemEntries(destination).Any())
                throw new InvalidDataException("Cache folder is not empty.");
            StateFiles.Write(ownerFile, new CacheOwner(CacheOwnerId));
        }
        ValidateCacheRoot(destination);
        ct.ThrowIfCancellationRequested();
        // The pending destination is recorded before copying: if the process stops mid-copy,
        // FinishCacheRelocation sees Pending, keeps the source as Current and prunes the partial
        // destination.
        StateFiles.Write(CacheLocationFile, new CacheLocation(source, null, destination));
        try
        {
            var target = new BlockStore(destination, true);
            if (Directory.Exists(source))
                using (WindowsPathLease.Directory(source, false))
                    foreach (string file in SafePaths.EnumerateFiles(source))
                    {
                        ct.ThrowIfCancellationRequested();
                        string hash = Path.GetFileNameWithoutExtension(file);
                        // Only files at the canonical "xx/<hash>.raw" path are copied, where xx is
                        // the first two characters of the hash; any other file in the source is
                        // skipped.
                        if (!ManifestValidator.IsHash(hash) || Path.GetRelativePath(source, file).Replace('\\', '/') != $"{hash[..2]}/{hash}.raw") continue;
                        using FileStream input = WindowsPathLease.OpenReadable(file, false, true);
                        // Empty files and files over 1048576 bytes (1 MiB) are skipped, which also
                        // bounds the buffer allocated below.
                        if (input.Length is <= 0 or > ManifestValidator.MaxBlockBytes) continue;
                        var bytes = new byte[input.Length];
                        await input.ReadExactlyAsync(bytes, ct);
                        // A block whose content no longer hashes to its name is left behind rather
                        // than copied or failing the move.
                        if (BlockStore.Hash(bytes) != hash) continue;
                        await target.WriteAsync(new Block(hash, bytes.Length), bytes, ct);
                    }
            ct.ThrowIfCancellationRequested();
            // The cut-over: Current becomes the destination and Previous the source, so the
            // finally block prunes the old folder. If an exception or cancellation comes first,
            // the record still holds Pending and the finally block prunes the destination instead.
            StateFiles.Write(CacheLocationFile, new CacheLocation(destination, source));
            return;
        }
        finally { FinishCacheRelocation(); }
    }
    /// <summary>Cut over a cross-volume cache move exactly once after its final committed mutation. The old cache is outside the game tree.</summary>
    internal void FinishCacheRelocation()
    {
        var read = ReadCacheLocation();
        if (read is null) return;
        string current = ValidateCacheRoot(read.Current);
        // Previous takes precedence over Pending; either way the folder removed is the one not
        // named by Current.
        string? cleanup = read.Previous ?? read.Pending;
        if (cleanup is null) return;
        cleanup = ValidateCacheRoot(cleanup);
        // Refuses a record that names the live cache as the folder to prune.
        if (current.Equals(cleanup, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid cache relocation.");
        // The prune comes before the record is reduced to Current, so a crash in between repeats
        // the prune on the next call.
        CacheMaintenance.Prune(cleanup, 0, []);
        StateFiles.Write(CacheLocationFile, new CacheLocation(current));
    }
    /// <summary>
    /// Static, so it works from a root path without constructing a store and never creates a
    /// marker. It returns null when there is no current.json, no launch file, no recorded game
    /// directory in direct mode, or the launch file is missing, and throws on malformed IDs or a
    /// foreign marker.
    /// </summary>
    public static ActiveVersion? ReadInstalledVersion(string root)
    {
        string current = SafePaths.Resolve(root, "current.json");
        if (!File.Exists(current)) return null;
        var active = StateFiles.Read<ActiveVersion>(current);
        if (!Guid.TryParseExact(active.VersionId, "N", out _) || !ManifestValidator.IsHash(active.Fingerprint))
            throw new InvalidDataException("Invalid active version.");
        if (active.LaunchFile is null) return null;
        var marker = StateFiles.Read<ManagedGameLayout.Marker>(SafePaths.Resolve(root, ManagedGameLayout.MarkerName));
        if (marker.Product != "the-parasites" || marker.Schema is not (1 or 2)) throw new InvalidDataException("Wrong installation root.");
        // Schema 2 looks in the recorded game directory; schema 1 looks in versions/<id> under the
        // root. Placement records are not consulted here.
        string? gameDirectory = marker.Schema == 2 ? ManagedGameLayout.ReadGameDirectory(root) : SafePaths.Resolve(root, "versions/" + active.VersionId);
        if (gameDirectory is null) return null;
        string launch = SafePaths.Resolve(gameDirectory, active.LaunchFile);
        SafePaths.RejectReparsePoints(launch);
        return File.Exists(launch) ? active : null;
    }
    /// <summary>Placement proves the game folder is the current version.</summary>
    public void RefreshGameDirectory()
    {
        // Nothing to verify when the game folder falls back to the root or the layout is legacy.
        if (GameDirectory.Equals(Root, StringComparison.OrdinalIgnoreCase)) return;
        if (!UsesDirectGameDirectory) return;
        // An interrupted swap is finished first, so the placement read afterwards describes the
        // completed activation.
        RecoverActivation();
        var active = Current;
        // VersionDirectory also compares the game folder's identity with the placement, so a
        // replaced folder throws there too.
        if (active is not null && (!Directory.Exists(VersionDirectory(active.VersionId)) || ReadPlacement()?.VersionId != active.VersionId))
            throw new IOException("The installed game folder is missing or was replaced.");
    }
    internal void RemoveGameDirectory() { }
    /// <summary>
    /// In direct mode the placed version lives in the game folder, except while activation.json
    /// exists and that version has already been moved to previous versions, where it is then found.
    /// Every other version resolves to VersionsRoot/&lt;id&gt;.
    /// </summary>
    public string VersionDirectory(string versionId)
    {
        if (!Guid.TryParseExact(versionId, "N", out _)) throw new InvalidDataException("Invalid version ID.");
        if (UsesDirectGameDirectory)
        {
            var placement = ReadPlacement();
            if (placement is not null && placement.VersionId == versionId)
            {
                string previous = SafePaths.Resolve(VersionsRoot, versionId);
                if (File.Exists(SafePaths.Resolve(Root, "activation.json")) && Directory.Exists(previous))
                {
                    RequireDirectory(previous, placement.Identity);
                    return previous;
                }
                // A missing game folder is returned unchecked; only an existing one must match the
                // recorded identity.
                if (Directory.Exists(GameDirectory)) RequireDirectory(GameDirectory, placement.Identity);
                return GameDirectory;
            }
        }
        return SafePaths.Resolve(VersionsRoot, versionId);
    }
    public string TransactionDirectory(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid transaction ID.");
        return SafePaths.Resolve(Root, "transactions/" + id);
    }
    public string TransactionFile(string id, string relative)
    {
        string root = TransactionDirectory(id);
        SafePaths.ValidateRelative(relative);
        // Only the first path segment decides. E.g. "files/a.bin" maps to "<game> -
        // Update/transactions/<id>/files/a.bin", while "journal.json" stays at
        // "<root>/transactions/<id>/journal.json".
        bool pendingFile = UsesDirectGameDirectory && relative.Replace('\\', '/').Split('/')[0] is "files" or "partials" or "quarantine" or "save-migration";
        if (!pendingFile) return SafePaths.Resolve(root, relative);
        string pending = SafePaths.Resolve(WorkRoot, "transactions/" + id);
        return SafePaths.Resolve(pending, relative);
    }
    public string ReleasePath(string fingerprint)
    {
        if (!ManifestValidator.IsHash(fingerprint)) throw new InvalidDataException("Invalid version ID.");
        return SafePaths.Resolve(Root, "releases/" + fingerprint + ".signed.json");
    }
    /// <summary>
    /// Unlike ReadInstalledVersion, this checks only the shape of the launch path, not that the
    /// file exists.
    /// </summary>
    public ActiveVersion? Current
    {
        get
        {
            string path = SafePaths.Resolve(Root, "current.json");
            if (!File.Exists(path)) return null;
            var active = StateFiles.Read<ActiveVersion>(path);
            if (!Guid.TryParseExact(active.VersionId, "N", out _)) throw new InvalidDataException("Invalid version ID.");
            if (!ManifestValidator.IsHash(active.Fingerprint)) throw new InvalidDataException("Invalid release ID.");
            if (active.LaunchFile is not null) SafePaths.ValidateRelative(active.LaunchFile);
            return active;
        }
    }
    internal void Activate(ActiveVersion active, Action<InstallCheckpoint>? checkpoint = null)
    {
        // The legacy layout only rewrites current.json, since versions stay in place under the
        // root.
        if (UsesDirectGameDirectory) { ActivateDirect(active, checkpoint); return; }
        StateFiles.Write(SafePaths.Resolve(Root, "current.json"), active);
        RefreshGameDirectory();
    }
    public InstallJournal ReadJournal(string id)
    {
        var journal = StateFiles.Read<InstallJournal>(TransactionFile(id, "journal.json"));
        // Rejects a journal filed under a different transaction folder, as well as an unknown
        // schema, a malformed fingerprint or previous version, or an undefined state value.
        if (journal is not { Schema: 1 } || journal.TransactionId != id || !ManifestValidator.IsHash(journal.Fingerprint) ||
            (journal.PreviousVersion is not null && !Guid.TryParseExact(journal.PreviousVersion, "N", out _)) ||
            !Enum.IsDefined(journal.State))
            throw new InvalidDataException("Invalid journal.");
        return journal;
    }
    internal void WriteJournal(InstallJournal journal) => StateFiles.Write(TransactionFile(journal.TransactionId, "journal.json"), journal);
    public IReadOnlyList<InstallJournal> Journals()
    {
        var root = SafePaths.Resolve(Root, "transactions");
        if (!Directory.Exists(root)) return [];
        var journals = new List<InstallJournal>();
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            SafePaths.RejectReparsePoints(directory);
            string name = Path.GetFileName(directory);
            // Any non-GUID folder under transactions throws rather than being skipped; GUID
            // folders without a journal are skipped.
            if (!Guid.TryParseExact(name, "N", out _)) throw new InvalidDataException("Unknown transaction folder.");
            if (File.Exists(TransactionFile(name, "journal.json"))) journals.Add(ReadJournal(name));
            // Throws once the 1001st journal is added; the result is ordered newest first by
            // creation time.
            if (journals.Count > 1000) throw new InvalidDataException("Transaction count limit.");
        }
        return journals.OrderByDescending(j => j.CreatedUtc).ToArray();
    }
    public string? LaunchPath()
    {
        var current = Current;
        string? relative = current?.LaunchFile;
        // Resolves through VersionDirectory, so in direct mode the placement identity check
        // applies to the launch path.
        return relative is null ? null : SafePaths.Resolve(VersionDirectory(current!.VersionId), relative);
    }
    /// <summary>
    /// Every state other than Completed and Cancelled counts as pending, including any state added
    /// later.
    /// </summary>
    public static bool IsPending(InstallState state) => state is not InstallState.Completed and not InstallState.Cancelled;
    public IDisposable AcquireOperationLock() => AcquireLock("operation.lock");
    public IDisposable AcquireActivationLock() => AcquireLock("activation.lock");
    /// <summary>
    /// The lock file is opened under a lease on the root, and both are handed to LockLease for
    /// release together. On any failure, whatever was already opened is disposed before rethrowing.
    /// </summary>
    private IDisposable AcquireLock(string name)
    {
        WindowsPathLease parent = WindowsPathLease.Directory(Root, false);
        try
        {
            FileStream stream = WindowsPathLease.OpenWritable(SafePaths.Resolve(Root, name), false, false);
            try
            {
                WindowsPathLease.ValidateWritableFile(stream);
                return new LockLease(stream, parent);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
        catch
        {
            parent.Dispose();
            throw;
        }
    }
    private string PlacementPath => SafePaths.Resolve(Root, "game-location.json");
    private string ActivationPath => SafePaths.Resolve(Root, "activation.json");
    private string WorkingDirectoriesPath => SafePaths.Resolve(Root, "working-directories.json");
    /// <summary>
    /// For both the update and previous-versions folders: a missing folder is fine, a recorded
    /// identity must match, and an unrecorded folder must be empty, so a pre-existing user folder
    /// with that name is never adopted.
    /// </summary>
    internal void ValidateWorkingDirectories()
    {
        if (!UsesDirectGameDirectory) return;
        // A missing record file counts as nothing recorded yet.
        var recorded = File.Exists(WorkingDirectoriesPath)
            ? StateFiles.Read<WorkingDirectories>(WorkingDirectoriesPath)
            : new WorkingDirectories(null, null);
        Validate(WorkRoot, recorded.Work);
        Validate(VersionsRoot, recorded.Versions);
        void Validate(string path, WindowsPathLease.DirectoryIdentity? identity)
        {
            if (!Path.Exists(path)) return;
            if (identity is { } recordedIdentity) { RequireDirectory(path, recordedIdentity); return; }
            using var lease = WindowsPathLease.Directory(path, false);
            if (Directory.EnumerateFileSystemEntries(path).Any()) throw new IOException("The update directory is occupied.");
        }
    }
    /// <summary>
    /// Creates or opens both work folders, then records their identities so later calls can detect
    /// a swapped folder.
    /// </summary>
    internal void PrepareWorkingDirectories()
    {
        if (!UsesDirectGameDirectory) return;
        ValidateWorkingDirectories();
        using var work = WindowsPathLease.Directory(WorkRoot, true);
        using var previous = WindowsPathLease.Directory(VersionsRoot, true);
        StateFiles.Write(WorkingDirectoriesPath, new WorkingDirectories(WindowsPathLease.ReadDirectoryIdentity(WorkRoot), WindowsPathLease.ReadDirectoryIdentity(VersionsRoot)));
        if (OperatingSystem.IsWindows())
        {
            // Failing to hide the update folder does not stop preparation.
            try { File.SetAttributes(WorkRoot, File.GetAttributes(WorkRoot) | FileAttributes.Hidden); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        RestorePreviousVersionsVisibility();
    }
    internal void RestorePreviousVersionsVisibility()
    {
        // Acts only on Windows when the previous-versions folder exists and an identity for it has
        // been recorded.
        if (!UsesDirectGameDirectory || !OperatingSystem.IsWindows() || !Directory.Exists(VersionsRoot) || !File.Exists(WorkingDirectoriesPath)) return;
        if (StateFiles.Read<WorkingDirectories>(WorkingDirectoriesPath).Versions is not { } versions) return;
        using var previous = WindowsPathLease.Directory(VersionsRoot, false);
        // The identity is checked before attributes change, so a replaced folder throws instead of
        // being altered.
        RequireDirectory(VersionsRoot, versions);
        try { File.SetAttributes(VersionsRoot, File.GetAttributes(VersionsRoot) & ~FileAttributes.Hidden); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    internal Placement? ReadPlacement()
    {
        if (!File.Exists(PlacementPath)) return null;
        var placement = StateFiles.Read<Placement>(PlacementPath);
        if (!Guid.TryParseExact(placement.VersionId, "N", out _)) throw new InvalidDataException("Invalid game location.");
        return placement;
    }
    internal static void RequireDirectory(string path, WindowsPathLease.DirectoryIdentity expected)
    {
        if (WindowsPathLease.ReadDirectoryIdentity(path) != expected) throw new IOException("The game folder was replaced.");
    }
    private void ActivateDirect(ActiveVersion next, Action<InstallCheckpoint>? checkpoint)
    {
        RecoverActivation();
        var placement = ReadPlacement();
        // The placed version is already current, so after the identity check only current.json is
        // rewritten.
        if (placement?.VersionId == next.VersionId) // cache-only self-repair: no reserve or rename operation
        {
            RequireDirectory(GameDirectory, placement.Identity);
            StateFiles.Write(SafePaths.Resolve(Root, "current.json"), next);
            return;
        }
        // Read while the next version still sits in previous versions; the intent then expects the
        // game folder to carry this identity after the move.
        var nextIdentity = WindowsPathLease.ReadDirectoryIdentity(SafePaths.Resolve(VersionsRoot, next.VersionId));
        if (Directory.Exists(GameDirectory))
        {
            // An existing game folder must be the recorded placement, or else an empty placeholder
            // that is deleted here.
            if (placement is not null) RequireDirectory(GameDirectory, placement.Identity);
            // Legacy installs and first management leave user data in the game root; never overwrite a non-empty placeholder.
            else if (!WindowsPathLease.TryDeleteEmptyDirectory(GameDirectory)) throw new IOException("The game folder is not empty.");
        }
        // The old version's slot in previous versions must be free before the swap is recorded.
        if (placement is not null && Path.Exists(SafePaths.Resolve(VersionsRoot, placement.VersionId)))
            throw new IOException("The previous version destination is occupied.");
        // The intent is written before any rename; RecoverActivation performs the moves, so a
        // crash after this point resumes the same swap.
        StateFiles.Write(ActivationPath, new Activation(next, placement, nextIdentity));
        checkpoint?.Invoke(InstallCheckpoint.ActivationPrepared);
        RecoverActivation(checkpoint);
    }
    /// <summary>
    /// Each step checks the disk before acting, so the method can resume after a crash at any
    /// point. E.g. after the old game folder moved out but before the new one moved in, the game
    /// folder is missing, so only the second move runs; after both moves the identity matches and
    /// only the records are written.
    /// </summary>
    internal void RecoverActivation(Action<InstallCheckpoint>? checkpoint = null)
    {
        if (!UsesDirectGameDirectory || !File.Exists(ActivationPath)) return;
        ValidateWorkingDirectories();
        var activation = StateFiles.Read<Activation>(ActivationPath);
        if (!Guid.TryParseExact(activation.Next.VersionId, "N", out _) || !ManifestValidator.IsHash(activation.Next.Fingerprint) ||
            (activation.Previous is not null && (!Guid.TryParseExact(activation.Previous.VersionId, "N", out _) || activation.Previous.VersionId == activation.Next.VersionId)))
            throw new InvalidDataException("Invalid activation intent.");
        string nextSource = SafePaths.Resolve(VersionsRoot, activation.Next.VersionId);
        if (Directory.Exists(GameDirectory) && WindowsPathLease.ReadDirectoryIdentity(GameDirectory) != activation.Identity)
        {
            // A foreign folder in the game location with no previous placement to move it to is
            // refused.
            if (activation.Previous is null) throw new IOException("The game folder is occupied.");
            WindowsPathLease.MoveDirectory(GameDirectory, SafePaths.Resolve(VersionsRoot, activation.Previous.VersionId), activation.Previous.Identity);
            checkpoint?.Invoke(InstallCheckpoint.PreviousGameMoved);
        }
        if (!Directory.Exists(GameDirectory))
        {
            WindowsPathLease.MoveDirectory(nextSource, GameDirectory, activation.Identity);
            checkpoint?.Invoke(InstallCheckpoint.GamePlaced);
        }
        RequireDirectory(GameDirectory, activation.Identity);
        StateFiles.Write(PlacementPath, new Placement(activation.Next.VersionId, activation.Identity));
        StateFiles.Write(SafePaths.Resolve(Root, "current.json"), activation.Next);
        // The intent is deleted last, so a crash before this leaves it for replay and the record
        // writes above repeat harmlessly.
        WindowsPathLease.DeleteFile(ActivationPath);
    }
    /// <summary>
    /// Which version occupies the game folder and that folder's directory identity.
    /// </summary>
    internal sealed record Placement(string VersionId, WindowsPathLease.DirectoryIdentity Identity);
    private sealed record WorkingDirectories(WindowsPathLease.DirectoryIdentity? Work, WindowsPathLease.DirectoryIdentity? Versions);
    /// <summary>
    /// Next is the version being placed, Previous the placement it replaces, and Identity the
    /// folder expected in the game location afterwards.
    /// </summary>
    private sealed record Activation(ActiveVersion Next, Placement? Previous, WindowsPathLease.DirectoryIdentity Identity);
    /// <summary>Remove only now-empty update write roots. User folders and left items remain in place.</summary>
    internal void RemoveEmptyWorkDirectories()
    {
        if (!UsesDirectGameDirectory) return;
        ValidateWorkingDirectories();
        // The update tree is removed bottom-up, while the previous-versions folder is removed only
        // when already empty.
        RemoveEmptyTree(WorkRoot);
        if (Directory.Exists(VersionsRoot)) WindowsPathLease.TryDeleteEmptyDirectory(VersionsRoot);
    }
    /// <summary>
    /// Depth-first: children are handled before the folder itself, and non-empty folders survive
    /// because only empty ones are deleted. Nesting deeper than 64 levels throws.
    /// </summary>
    internal static void RemoveEmptyTree(string root, int depth = 0)
    {
        if (!Directory.Exists(root)) return;
        if (depth > 64) throw new InvalidDataException("Directory depth limit.");
        // The lease covers only the enumeration and is released before the folder itself is
        // deleted.
        using (WindowsPathLease.Directory(root, false))
            foreach (var child in Directory.EnumerateDirectories(root)) RemoveEmptyTree(child, depth + 1);
        WindowsPathLease.TryDeleteEmptyDirectory(root);
    }
    private sealed class LockLease(FileStream stream, WindowsPathLease lease) : IDisposable
    {
        /// <summary>
        /// The lock file is closed before the lease on the root is released.
        /// </summary>
        public void Dispose() { stream.Dispose(); lease.Dispose(); }
    }
}
