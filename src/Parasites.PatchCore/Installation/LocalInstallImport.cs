/*
 * Imports game data already present in a local directory by chunking its files and matching chunk
 * hashes against the blocks a pending release's manifest asks for. AnalyzeAsync verifies a
 * supplied release and only measures the overlap, writing nothing. SeedCacheAsync checks the
 * pending transaction under the store's operation lock, records the source directory, scans into a
 * quota-enforced BlockStore, and then marks the scan complete. ResumeCacheAsync looks up a
 * recorded but unfinished source and runs SeedCacheAsync again. All three share ScanAsync, which
 * reports progress and returns the totals.
 */
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using Parasites.PatchCore.Cdc;
using Parasites.PatchCore.Distribution;
using Parasites.PatchCore.Distribution.Verified;
using Parasites.PatchCore.Persistence.Windows;

namespace Parasites.PatchCore.Installation;

public sealed record LocalImportProgress(int FilesScanned, long BytesScanned, long MatchedBytes, long TargetBytes, string? File = null);
public sealed record LocalImportResult(int FilesScanned, long BytesScanned, int MatchedBlocks, long MatchedBytes, long TargetBytes, long NewCacheBytes)
{
    /// <summary>
    /// TargetBytes counts each distinct block once, so with 1000 target bytes and 600 matched
    /// bytes, 400 bytes are still missing.
    /// </summary>
    public long MissingBytes => TargetBytes - MatchedBytes;
}
public static class LocalInstallImport
{
    /// <summary>
    /// The 64 MiB reserve is kept free on the cache volume when import copies are written.
    /// </summary>
    private const long DefaultDiskReserve = 64L * 1024 * 1024;
    /// <summary>
    /// Caps the bytes read from the source at 2 TiB, checked both by file size and by scanned chunk
    /// bytes.
    /// </summary>
    private const long MaxLocalBuildBytes = 2L * 1024 * 1024 * 1024 * 1024;

    /// <summary>
    /// Returns null when no unfinished import source is recorded for the transaction. The lock
    /// scope ends before the call to SeedCacheAsync, which acquires the operation lock itself.
    /// </summary>
    public static async Task<LocalImportResult?> ResumeCacheAsync(InstallEngine engine, string transactionId,
        IProgress<LocalImportProgress>? progress = null, CancellationToken ct = default,
        IDiskSpace? disk = null, long diskReserveBytes = DefaultDiskReserve)
    {
        ArgumentNullException.ThrowIfNull(engine); if (diskReserveBytes < 0) throw new ArgumentOutOfRangeException(nameof(diskReserveBytes));
        ct.ThrowIfCancellationRequested();
        string? source;
        using (engine.Store.AcquireOperationLock())
        {
            if (!InstallationStore.IsPending(engine.Store.ReadJournal(transactionId).State))
                throw new InvalidOperationException("Only a pending installation can resume import.");
            engine.PendingRelease(transactionId);
            source = SaveDataMigration.IncompleteImportSource(engine.Store, transactionId);
        }
        return source is null ? null : await SeedCacheAsync(engine, transactionId, source, progress, ct, disk, diskReserveBytes);
    }

    public static Task<LocalImportResult> AnalyzeAsync(string sourceRoot, VerifiedRelease supplied,
        IReadOnlyDictionary<string, byte[]> trustedKeys, IProgress<LocalImportProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Re-verifies the envelope against the trusted keys and scans the verified manifest rather
        // than the one supplied. It passes no cache, no disk and a zero reserve, so only counts
        // come back.
        var target = VerifiedRelease.Verify(supplied.Envelope, trustedKeys);
        SaveDataMigration.ValidatePayload(target.Manifest);
        return ScanAsync(sourceRoot, target.Manifest, cache: null, progress, disk: null, 0, ct);
    }

    public static async Task<LocalImportResult> SeedCacheAsync(InstallEngine engine,
        string transactionId, string sourceRoot, IProgress<LocalImportProgress>? progress = null,
        CancellationToken ct = default,
        IDiskSpace? disk = null, long diskReserveBytes = DefaultDiskReserve)
    {
        ArgumentNullException.ThrowIfNull(engine); if (diskReserveBytes < 0) throw new ArgumentOutOfRangeException(nameof(diskReserveBytes));
        ct.ThrowIfCancellationRequested();
        // The source tree must be separate from the store root, and also from the game, work and
        // versions roots when the store writes directly into the game directory.
        SafePaths.RequireSeparateTrees(sourceRoot, engine.Store.Root);
        if (engine.Store.UsesDirectGameDirectory)
            SafePaths.RequireSeparateTrees(sourceRoot, engine.Store.GameDirectory, engine.Store.WorkRoot, engine.Store.VersionsRoot);
        using var operation = engine.Store.AcquireOperationLock();
        var journal = engine.Store.ReadJournal(transactionId);
        if (!InstallationStore.IsPending(journal.State)) throw new InvalidOperationException("Only a pending installation can import local data.");
        var target = engine.PendingRelease(transactionId);
        SaveDataMigration.ValidatePayload(target.Manifest);
        // Throws if the active version no longer equals the journal's previous version.
        if (engine.Store.Current?.VersionId != journal.PreviousVersion)
            throw new InvalidDataException("Active installation changed.");
        // The source is recorded before scanning and marked complete only after ScanAsync returns.
        // A failed or cancelled scan therefore leaves it findable by ResumeCacheAsync.
        SaveDataMigration.RegisterImportSource(engine.Store, transactionId, Path.GetFullPath(sourceRoot));
        var result = await ScanAsync(sourceRoot, target.Manifest,
            new BlockStore(engine.Store.CacheRoot, enforceQuota: true), progress, disk ?? new VolumeDiskSpace(), diskReserveBytes, ct);
        SaveDataMigration.CompleteImportScan(engine.Store, transactionId, sourceRoot);
        return result;
    }

    private static async Task<LocalImportResult> ScanAsync(string sourceRoot, ReleaseManifest target, BlockStore? cache,
        IProgress<LocalImportProgress>? progress, IDiskSpace? disk, long reserve, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        sourceRoot = Path.GetFullPath(sourceRoot);
        if (!Directory.Exists(sourceRoot)) throw new DirectoryNotFoundException(sourceRoot);
        using var sourceLease = WindowsPathLease.Directory(sourceRoot);

        // Blocks shared between files collapse to one entry. For example, two files holding the
        // same 4096-byte block add 4096 to targetBytes, not 8192.
        var wanted = target.Files.SelectMany(f => f.Blocks).DistinctBy(b => b.Sha256, StringComparer.Ordinal)
            .ToDictionary(b => b.Sha256, StringComparer.Ordinal);
        long targetBytes = wanted.Values.Sum(b => b.Length);
        var matched = new HashSet<string>(StringComparer.Ordinal);
        long scanned = 0, cached = 0, matchedBytes = 0, fileBytes = 0;
        int files = 0;

        foreach (var file in target.Files)
        {
            ct.ThrowIfCancellationRequested();
            // Saved is not shared installation data. Excluding it here prevents it from surviving staging.
            if (file.Path.Split('/').Any(p => p.Equals("Saved", StringComparison.OrdinalIgnoreCase)
                || p.Equals("SaveGames", StringComparison.OrdinalIgnoreCase))) continue;
            string path = SafePaths.Resolve(sourceRoot, file.Path);
            if (!File.Exists(path)) continue;
            await using var stream = WindowsPathLease.OpenReadable(path);
            // Sums whole file lengths before chunking, so an oversized build is rejected before
            // its bytes are read.
            fileBytes = checked(fileBytes + stream.Length);
            if (fileBytes > MaxLocalBuildBytes) throw new InvalidDataException("Local build size limit.");
            await new ContentChunker().ScanAsync(stream, async (bytes, _, token) =>
            {
                scanned = checked(scanned + bytes.Length);
                if (scanned > MaxLocalBuildBytes) throw new InvalidDataException("Local build size limit.");
                string hash = BlockStore.Hash(bytes.Span);
                // A chunk counts only when both hash and length match and the hash was not matched
                // before. This keeps matchedBytes at or below targetBytes even when the source
                // repeats data.
                if (wanted.TryGetValue(hash, out var descriptor) && descriptor.Length == bytes.Length && matched.Add(hash))
                {
                    // Writes only blocks the cache lacks, so cached counts newly written bytes,
                    // not bytes already present.
                    if (cache is not null && await cache.TryReadAsync(descriptor, token) is null)
                    {
                        // Matching is already complete. Never cross the reserve just to keep an optional
                        // acceleration copy; report the shortage and keep the install pending.
                        if (disk!.AvailableBytes(cache.Root) < checked(descriptor.Length + reserve))
                            throw new IOException("Not enough disk space to import local game data.");
                        await cache.WriteAsync(descriptor, bytes, token);
                        cached = checked(cached + bytes.Length);
                    }
                    matchedBytes = checked(matchedBytes + bytes.Length);
                }
                // Reports the number of files finished before this one, because files is
                // incremented only after chunking ends.
                progress?.Report(new LocalImportProgress(files, scanned, matchedBytes, targetBytes, file.Path));
            }, ct);
            // Files skipped as save data or missing on disk are not counted.
            files++;
            progress?.Report(new LocalImportProgress(files, scanned, matchedBytes, targetBytes, file.Path));
        }
        ct.ThrowIfCancellationRequested();
        // NewCacheBytes stays zero when no cache is given, as in AnalyzeAsync.
        return new LocalImportResult(files, scanned, matched.Count, matchedBytes, targetBytes, cached);
    }
}
