/*
 * Installs a signed release as a new version folder and makes it the active installation, resuming
 * safely after interruption. BeginAsync verifies a release, checks it against the active version
 * and records a journal in the Created state. RunAsync then takes that journal through planning,
 * fetching, assembling, verifying and committing, and saves each state change so a later call can
 * resume. Block bytes come from the active version's files, then the local cache, then the source.
 * The operation lock serializes all of these entry points, and the activation lock guards the
 * switch of the active version.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Parasites.PatchCore.Commands;
using Parasites.PatchCore.Diagnostics;

namespace Parasites.PatchCore.Installation;

/// <summary>
/// When disk is omitted, free space is read from VolumeDiskSpace. The checkpoint callback is
/// invoked at fixed points of the install so callers can observe or interrupt progress.
/// </summary>
public sealed class InstallEngine(
    InstallationStore store,
    IReadOnlyDictionary<string, byte[]> trustedKeys,
    IGameActivity game,
    IDiskSpace? disk = null,
    Action<InstallCheckpoint>? checkpoint = null) {
    /// <summary>
    /// Each key's bytes are copied with ToArray, so later changes to the caller's arrays do not
    /// alter the keys this engine verifies with.
    /// </summary>
    private readonly Dictionary<string, byte[]> _trustedKeys = trustedKeys.ToDictionary(k => k.Key, k => k.Value.ToArray());
    private readonly IGameActivity _game = game;
    private readonly IDiskSpace _disk = disk ?? new VolumeDiskSpace();
    private readonly Action<InstallCheckpoint>? _checkpoint = checkpoint;
    public InstallationStore Store { get; } = store;
    public InstallationMaintenance CreateMaintenance(string? localApplicationData = null)
        => new(Store, _trustedKeys, _game, localApplicationData);

    /// <summary>
    /// Re-verifies the supplied envelope with this engine's own keys rather than trusting the
    /// VerifiedRelease object. Authorization happens before the operation lock is taken, and
    /// cancellation is checked again after it. Returns the new transaction id that RunAsync, Pause
    /// and Cancel take.
    /// </summary>
    public async Task<string> BeginAsync(VerifiedRelease supplied, IInstallAuthorization authorization, CancellationToken ct = default) {
        PreparationDiagnostic.Step(PreparationStep.VerifyManifest);
        var release = VerifiedRelease.Verify(supplied.Envelope, _trustedKeys);
        PreparationDiagnostic.Step(PreparationStep.ValidateSaveLayout);
        SaveDataMigration.ValidatePayload(release.Manifest);
        PreparationDiagnostic.Step(PreparationStep.AuthorizeDownload);
        await authorization.AuthorizeNewAsync(release, ct);
        PreparationDiagnostic.Step(PreparationStep.ReadInstallation);
        ct.ThrowIfCancellationRequested();
        using var operation = Store.AcquireOperationLock();
        // Only one pending transaction may exist at a time, so resumes and new installs cannot
        // share a work area.
        if (Store.Journals().Any(j => InstallationStore.IsPending(j.State))) throw new InvalidOperationException("Resume or cancel the pending installation first.");
        var previous = Store.Current; var manifest = release.Manifest;
        // Rollback rule, with an active sequence of 7: a manifest with sequence 6 is refused,
        // sequence 7 with a different fingerprint is refused, sequence 7 with the same fingerprint
        // is accepted, and 8 is accepted.
        if (previous != null && (manifest.Sequence < previous.Sequence || (manifest.Sequence == previous.Sequence && release.Fingerprint != previous.Fingerprint))) throw new InvalidDataException("Unauthorized rollback or conflicting sequence.");
        PreparationDiagnostic.Step(PreparationStep.WriteTransaction);
        var id = Guid.NewGuid().ToString("N");
        // The signed envelope is written before the journal, so any journal that exists can always
        // reload its release through LoadRelease.
        StateFiles.WriteBytes(Store.TransactionFile(id, "manifest.signed.json"), release.Envelope);
        Store.WriteJournal(new InstallJournal(1, id, release.Fingerprint, previous?.VersionId, InstallState.Created, DateTimeOffset.UtcNow));
        _checkpoint?.Invoke(InstallCheckpoint.JournalCreated);
        return id;
    }
    /// <summary>
    /// Re-verifies the stored envelope on every load and requires its fingerprint to equal the
    /// journal's, so a swapped manifest file is rejected.
    /// </summary>
    private VerifiedRelease LoadRelease(InstallJournal journal) {
        var release = VerifiedRelease.Verify(StateFiles.ReadBytes(Store.TransactionFile(journal.TransactionId, "manifest.signed.json")), _trustedKeys);
        if (release.Fingerprint != journal.Fingerprint) throw new InvalidDataException("Journal/release mismatch.");
        return release;
    }
    public VerifiedRelease PendingRelease(string transactionId) => LoadRelease(Store.ReadJournal(transactionId));
    public void Cancel(string id) {
        using var operation = Store.AcquireOperationLock();
        // Any interrupted activation is recovered first, but only while the game is not running
        // from the store root or game directory.
        using (Store.AcquireActivationLock()) { if (!_game.IsRunning(Store.Root) && !_game.IsRunningInFolder(Store.GameDirectory, false)) Store.RecoverActivation(); }
        // A transaction that is already active or Completed is left unchanged; any other state is
        // overwritten with Cancelled.
        var journal = Store.ReadJournal(id); if (Store.Current?.VersionId == id || journal.State == InstallState.Completed) return; Store.WriteJournal(journal with { State = InstallState.Cancelled });
    }
    /// <summary>
    /// Only pending transactions that are not the active version are marked Paused; all other cases
    /// return silently.
    /// </summary>
    public void Pause(string id) { using var operation = Store.AcquireOperationLock(); var journal = Store.ReadJournal(id); if (Store.Current?.VersionId == id || !InstallationStore.IsPending(journal.State)) return; Store.WriteJournal(journal with { State = InstallState.Paused }); }

    /// <summary>
    /// Drives one transaction from its journalled state to Completed, WaitingForGame, Paused,
    /// Cancelled or Failed. Calling it again after an interruption resumes the work, reusing
    /// verified partial files and cached blocks.
    /// </summary>
    public async Task<InstallResult> RunAsync(string id, IBlockSource source, InstallControl control, InstallOptions? options = null, IProgress<InstallProgress>? progress = null) {
        // The defaults pass 0, 2 GiB and 64 MiB positionally; a BytesPerSecond of 0 turns off the
        // throttle in ReadAsync.
        options ??= new(0, 2L * 1024 * 1024 * 1024, 64L * 1024 * 1024);
        if (options.BytesPerSecond < 0 || options.CacheLimitBytes < 0 || options.DiskReserveBytes < 0) throw new ArgumentOutOfRangeException(nameof(options));
        using var operation = Store.AcquireOperationLock();
        Store.PrepareWorkingDirectories();
        using (Store.AcquireActivationLock()) { if (!_game.IsRunning(Store.Root) && !_game.IsRunningInFolder(Store.GameDirectory, false)) Store.RecoverActivation(); }
        var journal = Store.ReadJournal(id);
        var release = LoadRelease(journal);
        var manifest = release.Manifest;
        var ct = control.Token;
        SaveDataMigration.ValidatePayload(manifest);
        long fetched = 0, reused = 0, diskWritten = 0;
        IProgress<InstallProgress>? display = progress;
        // Wraps the caller's progress so every report carries the current disk-written total, read
        // with Interlocked because writes to it happen from transfer callbacks.
        if (display != null) progress = new ForwardProgress(value => display.Report(value with { DiskBytesWritten = Interlocked.Read(ref diskWritten) }));
        var initialNetworkBytes = source.NetworkBytesRead;
        // Counts only bytes read during this run, clamped at zero so a counter below its starting
        // value never yields a negative figure.
        long NetworkBytes() => source.IsNetwork ? Math.Max(0, source.NetworkBytesRead - initialNetworkBytes) : 0;
        // Non-network sources report decoded bytes here, and network sources report through
        // NetworkBytes instead.
        long SourceBytes() => source.IsNetwork ? 0 : fetched;

        // Saves the journal before reporting, so a reported state has already been persisted. Only
        // Completed reports the full logical size; other states report 0 of 0.
        void SetState(InstallState state) {
            journal = journal with { State = state }; Store.WriteJournal(journal);
            var logical = state == InstallState.Completed ? manifest.Files.Sum(f => f.Length) : 0;
            progress?.Report(new(state, logical, logical, SourceBytes(), NetworkBytes()));
        }
        // On cancellation through the control token, the journal becomes Cancelled or Paused
        // depending on control.IsCancellation, and the method returns normally. Any other failure
        // marks the journal Failed, unless the version is already active or cancelled, and
        // rethrows; IO errors while writing that Failed state are ignored.
        try {
            if (journal.State == InstallState.Cancelled) throw new InvalidOperationException("Cancelled transaction cannot resume.");
            // A transaction that is already done only refreshes the game directory and reports
            // Completed with zero counts, so repeating the call has no further effect.
            if (Store.Current?.VersionId == id || journal.State == InstallState.Completed) {
                using (Store.AcquireActivationLock()) Store.RefreshGameDirectory();
                SetState(InstallState.Completed); return new(id, InstallState.Completed, 0, 0);
            }
            // The journal recorded which version was active at BeginAsync, and installing over a
            // different base is refused.
            if (Store.Current?.VersionId != journal.PreviousVersion) throw new InvalidDataException("Active installation changed.");
            var finalFolder = Store.VersionDirectory(id);
            var folderExists = Directory.Exists(finalFolder);
            // If the version folder already exists, for example after an earlier run moved it but
            // did not activate it, it is repaired in place; otherwise files are built under the
            // transaction folder.
            var workFolder = folderExists ? finalFolder : Store.TransactionFile(id, "files");
            var forwardProgress = new ForwardProgress(p => progress?.Report(p with { SourceBytes = SourceBytes(), NetworkBytes = NetworkBytes() }));
            VerificationResult? finalVerification = null;
            if (folderExists) {
                SetState(InstallState.Verifying);
                finalVerification = await FileVerification.VerifyAsync(finalFolder, manifest, forwardProgress, ct, deep: true);
            }
            // Planning, fetching and assembly run only when there is no final folder or the deep
            // check found damaged files.
            if (!folderExists || finalVerification!.DamagedFiles.Length > 0) {
            SetState(InstallState.Planning); ct.ThrowIfCancellationRequested();
            var cache = new BlockStore(Store.CacheRoot);
            LocalBlockIndex? local = null;
            var current = Store.Current;
            // The active version's files become a block source only after its stored release
            // re-verifies and matches the active fingerprint.
            if (current != null && Directory.Exists(Store.VersionDirectory(current.VersionId))) {
                var oldRelease = VerifiedRelease.Verify(StateFiles.ReadBytes(Store.ReleasePath(current.Fingerprint)), _trustedKeys);
                if (oldRelease.Fingerprint != current.Fingerprint) throw new InvalidDataException("Active manifest mismatch.");
                local = LocalBlockIndex.FromManifest(Store.VersionDirectory(current.VersionId), oldRelease, manifest, ct);
            }
            using var workPathLease = WindowsPathLease.Directory(workFolder, true);
            var workMap = new Dictionary<string, Block>(StringComparer.Ordinal);
            long workProgressBytes = 0;
            foreach (var file in manifest.Files) {
                ct.ThrowIfCancellationRequested();
                var path = SafePaths.Resolve(workFolder, file.Path);
                // Files that already match are skipped entirely. For others, only blocks after the
                // verified prefix of the partial file are needed. For example, a 10 MiB file with
                // a 4 MiB verified prefix adds 6 MiB to workProgressBytes. TryAdd keeps one entry
                // per block hash.
                if (await FileVerification.MatchesAsync(path, file, ct)) continue;
                var (prefix, verifiedPrefixBytes) = await VerifiedPrefixAsync(PartialPath(id, file), file, ct);
                workProgressBytes += file.Length - verifiedPrefixBytes;
                foreach (var block in file.Blocks.Skip(prefix)) workMap.TryAdd(block.Sha256, block);
            }
            var missing = new List<Block>();
            foreach (var block in workMap.Values) {
                ct.ThrowIfCancellationRequested();
                // A block counts as missing only when neither the active version nor the cache has
                // it; the cache check reads and returns the block's bytes.
                if (local?.Locations.ContainsKey(block.Sha256) == true || await cache.TryReadAsync(block, ct) != null) continue;
                missing.Add(block);
            }
            var missingBytes = missing.Sum(b => b.Length);
            // A planned source receives the exact missing list before it prepares, so
            // PlannedNetworkBytes reflects only these blocks.
            IPlannedBlockSource? planned = source as IPlannedBlockSource;
            if (planned != null) {
                planned.Plan(missing);
                await planned.PrepareAsync(ct);
            }
            // The volume check compares path roots case-insensitively, so the work and cache roots
            // are treated as separate volumes only when their roots differ.
            var space = new InstallSpacePlan(source.IsNetwork ? planned?.PlannedNetworkBytes : 0, workProgressBytes,
                missingBytes, options.DiskReserveBytes, SaveDataMigration.EstimateCopyBytes(SaveDataMigration.SourceRoot(Store, journal, _trustedKeys), ct), _disk.AvailableBytes(Store.WorkRoot), manifest.Files.Sum(f => f.Length),
                !Path.GetPathRoot(Store.WorkRoot).Equals(Path.GetPathRoot(Store.CacheRoot), StringComparison.OrdinalIgnoreCase), _disk.AvailableBytes(Store.CacheRoot), Path.GetPathRoot(Store.CacheRoot));
            var required = space.RequiredFreeBytes;
            progress?.Report(new(InstallState.Planning, 0, missingBytes, 0, 0, required, 0, null, space));
            RequireSpace(required);
            // On a separate cache volume, that volume must hold every missing block plus the
            // reserve; for example, 300 MiB missing plus a 64 MiB reserve needs 364 MiB free.
            if (space.SeparateCacheVolume) RequireCacheSpace(checked(missingBytes + options.DiskReserveBytes));
            SetState(InstallState.Fetching);
            var transferClock = Stopwatch.StartNew();
            var decodedRate = new TransferRate();
            var networkRate = new TransferRate();
            // The total shown is the larger of fetched and missingBytes, so blocks fetched beyond
            // the plan never push the fraction above one.
            void ReportFetching() {
                var (fetchedNow, networkNow, elapsed) = (Interlocked.Read(ref fetched), NetworkBytes(), transferClock.Elapsed);
                progress?.Report(new(InstallState.Fetching, fetchedNow, Math.Max(fetchedNow, missingBytes), SourceBytes(), networkNow, required,
                    decodedRate.Sample(fetchedNow, elapsed), null, null, source.IsNetwork ? networkRate.Sample(networkNow, elapsed) : null,
                    0, source.TransferDiagnostics));
            }
            // Reports every 500 ms until its own token is cancelled; only that cancellation is
            // swallowed.
            async Task ReportLoopAsync(CancellationToken token) {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
                try {
                    while (await timer.WaitForNextTickAsync(token)) ReportFetching();
                } catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            }
            // The hash and length check runs before the cache write, so a bad download never
            // enters the cache. Counters use Interlocked because the report loop reads them
            // concurrently.
            async ValueTask PersistAsync(Block block, byte[] bytes, CancellationToken token) {
                token.ThrowIfCancellationRequested();
                RequireCacheSpace(checked(block.Length + options.DiskReserveBytes));
                if (bytes.Length != block.Length || BlockStore.Hash(bytes) != block.Sha256) throw new InvalidDataException("Downloaded block failed verification.");
                await cache.WriteAsync(block, bytes, token);
                Interlocked.Add(ref diskWritten, bytes.Length);
                Interlocked.Add(ref fetched, bytes.Length);
                _checkpoint?.Invoke(InstallCheckpoint.BlockStored);
            }
            // Fetches one block with throttling and stores it in the cache; assembly also uses
            // this as a fallback when a block is not found locally.
            async ValueTask<byte[]> ReadAsync(Block block) {
                ct.ThrowIfCancellationRequested(); RequireCacheSpace(checked(block.Length + options.DiskReserveBytes));
                if (options.BytesPerSecond > 0) {
                    // Throttle: with a limit of 1 MiB/s and 5 MiB already fetched, the next fetch
                    // waits until 5 s have elapsed, sleeping at most 200 ms at a time.
                    var due = TimeSpan.FromSeconds((double)fetched / options.BytesPerSecond);
                    while (due > transferClock.Elapsed) await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(200, (due - transferClock.Elapsed).TotalMilliseconds)), ct);
                }
                var bytes = await source.FetchAsync(block, ct);
                await PersistAsync(block, bytes, ct);
                return bytes;
            }
            using (var reportCts = new CancellationTokenSource()) {
                var reportTask = progress == null ? Task.CompletedTask : ReportLoopAsync(reportCts.Token);
                Exception? transferFailure = null;
                try {
                if (planned != null) await planned.FetchPlannedAsync(PersistAsync, options.BytesPerSecond, ct);
                else foreach (var block in missing) { await ReadAsync(block); }
                } catch (Exception ex) { transferFailure = ex; }
                reportCts.Cancel();
                await reportTask;
                if (transferFailure != null) ExceptionDispatchInfo.Capture(transferFailure).Throw();
                // One last report after the loop stops shows the final totals, which the 500 ms
                // timer may have missed.
                ReportFetching();
            }
            SetState(InstallState.Assembling);
            var totalLogical = manifest.Files.Sum(f => f.Length); long done = 0;
            foreach (var file in manifest.Files) {
                ct.ThrowIfCancellationRequested();
                var path = SafePaths.Resolve(workFolder, file.Path);
                if (await FileVerification.MatchesAsync(path, file, ct)) { done += file.Length; continue; }
                // A mismatched existing file is moved into a randomly named quarantine path under
                // the transaction instead of being overwritten.
                if (File.Exists(path)) {
                    var quarantine = Store.TransactionFile(id, $"quarantine/{Guid.NewGuid():N}");
                    using var sourceLease = WindowsPathLease.Parent(path, false);
                    using var targetLease = WindowsPathLease.Parent(quarantine, true);
                    WindowsPathLease.Move(path, quarantine);
                }
                var partial = PartialPath(id, file);
                using var parent = WindowsPathLease.Parent(partial, true);
                // Resuming keeps only the verified prefix: the partial file is cut to that length
                // and writing continues from there.
                var (prefixBlocks, verifiedPrefix) = await VerifiedPrefixAsync(partial, file, ct);
                await using (var stream = WindowsPathLease.OpenWritable(partial, createNew: true, overwrite: false)) {
                    WindowsPathLease.ValidateWritableFile(stream);
                    stream.SetLength(verifiedPrefix);
                    stream.Position = verifiedPrefix; done += verifiedPrefix;
                    long sinceFlush = 0;
                    foreach (var block in file.Blocks.Skip(prefixBlocks)) {
                        // Free space on the work volume is checked before every block, so a disk
                        // filling up stops the install with InsufficientSpaceException.
                        ct.ThrowIfCancellationRequested(); RequireSpace(checked(block.Length + options.DiskReserveBytes));
                        var bytes = local == null ? null : await local.TryReadAsync(block, ct);
                        // Block lookup order is the active version, then the cache, then the
                        // source; reused counts only bytes taken from the active version.
                        if (bytes != null) { reused += bytes.Length; } else bytes = await cache.TryReadAsync(block, ct) ?? await ReadAsync(block);
                        await stream.WriteAsync(bytes, ct); Interlocked.Add(ref diskWritten, bytes.Length); sinceFlush += bytes.Length;
                        // Flushing to disk every 8 MiB limits how much written data a crash can
                        // lose before the next prefix check.
                        if (sinceFlush >= 8L * 1024 * 1024) { stream.Flush(flushToDisk: true); sinceFlush = 0; }
                        done += bytes.Length; _checkpoint?.Invoke(InstallCheckpoint.FileBlockWritten);
                        progress?.Report(new(InstallState.Assembling, done, totalLogical, SourceBytes(), NetworkBytes(), currentPath: file.Path));
                    }
                    stream.Flush(flushToDisk: true);
                }
                // The whole partial file is verified before it replaces the target, and reparse
                // points at the destination are rejected.
                if (!await FileVerification.MatchesAsync(partial, file, ct)) throw new InvalidDataException("Assembled file failed verification.");
                using var destination = WindowsPathLease.Parent(path, true);
                SafePaths.RejectReparsePoints(path); WindowsPathLease.Move(partial, path); _checkpoint?.Invoke(InstallCheckpoint.FileVerified);
            }
            } // end work folder creation / repair
            SetState(InstallState.Verifying);
            // When the work folder was the final folder, both paths are the same; otherwise the
            // freshly built work folder is checked.
            var verifiedFolder = Directory.Exists(finalFolder) ? finalFolder : workFolder;
            // A fresh deep check is skipped only when the initial check of an existing folder
            // found no damage, in which case nothing was rebuilt.
            if (finalVerification == null || finalVerification.DamagedFiles is not { Length: 0 }) finalVerification = await FileVerification.VerifyAsync(verifiedFolder, manifest, forwardProgress, ct, deep: true);
            if (finalVerification.DamagedFiles.Length != 0) throw new InvalidDataException("Release verification failed.");
            // The activation lock is held from here through the pointer write, so recovery cannot
            // run during the commit.
            SetState(InstallState.Ready); ct.ThrowIfCancellationRequested(); using var activationLease = Store.AcquireActivationLock();
            var sourceRoot = SaveDataMigration.SourceRoot(Store, journal, _trustedKeys);
            // If the game runs from the store root, the game directory or the folder whose save
            // data will be migrated, the method returns in WaitingForGame without activating the
            // version.
            if (_game.IsRunning(Store.Root) || _game.IsRunningInFolder(Store.GameDirectory, false) || (sourceRoot != null && _game.IsRunningInFolder(sourceRoot, false))) { SetState(InstallState.WaitingForGame); return new(id, journal.State, fetched, reused); }
            if (Store.Current?.VersionId != journal.PreviousVersion) throw new InvalidDataException("Active installation changed.");
            SetState(InstallState.Committing);
            // Save data is copied into the new version using scratch space under the transaction.
            // The game is checked again afterwards because the copy can take long enough for it to
            // start.
            if (sourceRoot != null) await SaveDataMigration.CopyAsync(sourceRoot, verifiedFolder, Store.TransactionFile(id, "save-migration"), _disk, options.DiskReserveBytes, ct);
            if (_game.IsRunning(Store.Root) || _game.IsRunningInFolder(Store.GameDirectory, false) || (sourceRoot != null && _game.IsRunningInFolder(sourceRoot, false))) { SetState(InstallState.WaitingForGame); return new(id, journal.State, fetched, reused); }
            // The work folder is moved only if the final folder does not exist yet, which keeps a
            // resumed commit from moving it twice.
            if (!Directory.Exists(finalFolder)) {
                using var workLease = WindowsPathLease.Parent(workFolder, false);
                using var finalLease = WindowsPathLease.Parent(finalFolder, true);
                _checkpoint?.Invoke(InstallCheckpoint.BeforeVersionMove);
                WindowsPathLease.Move(workFolder, finalFolder);
                _checkpoint?.Invoke(InstallCheckpoint.VersionMoved);
            }
            // The signed release is stored under its fingerprint before activation, because
            // ReadInstalledRelease looks it up there once this version is current.
            StateFiles.WriteBytes(Store.ReleasePath(release.Fingerprint), release.Envelope);
            _checkpoint?.Invoke(InstallCheckpoint.BeforePointerWrite);
            Store.Activate(new ActiveVersion(id, release.Fingerprint, manifest.ReleaseId, manifest.Sequence, manifest.LaunchFile), _checkpoint);
            _checkpoint?.Invoke(InstallCheckpoint.PointerWritten); SetState(InstallState.Completed); _checkpoint?.Invoke(InstallCheckpoint.Completed);
            return new InstallResult(id, InstallState.Completed, fetched, reused);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) { SetState(control.IsCancellation ? InstallState.Cancelled : InstallState.Paused); return new InstallResult(id, journal.State, fetched, reused); }
        catch { try { if (Store.Current?.VersionId != id && journal.State != InstallState.Cancelled) SetState(InstallState.Failed); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } throw; }
    }
    /// <summary>
    /// Adapts a delegate to IProgress so progress reports can be rewritten before they are
    /// forwarded.
    /// </summary>
    private sealed class ForwardProgress(Action<InstallProgress> report) : IProgress<InstallProgress> { public void Report(InstallProgress value) => report(value); }
    /// <summary>
    /// Checks free space on the work root and throws InsufficientSpaceException with both figures;
    /// the cache variant below checks the cache root and passes true.
    /// </summary>
    private void RequireSpace(long required) { var available = _disk.AvailableBytes(Store.WorkRoot); if (available < required) throw new InsufficientSpaceException(required, available, Store.WorkRoot); }
    private void RequireCacheSpace(long required) { var available = _disk.AvailableBytes(Store.CacheRoot); if (available < required) throw new InsufficientSpaceException(required, available, Store.CacheRoot, true); }
    /// <summary>
    /// Names each partial file by the hash of the file's UTF-8 path, so the same file maps to the
    /// same partial across runs.
    /// </summary>
    private string PartialPath(string id, ReleaseFile file) => Store.TransactionFile(id, "partials/" + BlockStore.Hash(Encoding.UTF8.GetBytes(file.Path)) + ".part");
    /// <summary>
    /// Counts leading blocks of a partial file that match in order and stops at the first short or
    /// mismatched block. For example, with blocks of 512, 512 and 256 KiB and a 900 KiB partial
    /// whose first block matches, the second block has only 388 KiB left, so the result is (1, 512
    /// KiB).
    /// </summary>
    private static async Task<(int Prefix, long Length)> VerifiedPrefixAsync(string path, ReleaseFile file, CancellationToken ct) {
        SafePaths.RejectReparsePoints(path);
        if (!File.Exists(path)) return (0, 0);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        var buffer = new byte[ManifestValidator.MaxBlockBytes]; int count = 0; long length = 0;
        foreach (var block in file.Blocks) {
            if (input.Length - input.Position < block.Length) break;
            await input.ReadExactlyAsync(buffer.AsMemory(0, block.Length), ct);
            if (BlockStore.Hash(buffer.AsSpan(0, block.Length)) != block.Sha256) break;
            count++; length += block.Length;
        }
        return (count, length);
    }
    /// <summary>
    /// Runs a shallow, non-authoritative check of the active version against its stored release.
    /// </summary>
    public async Task<VerificationResult> VerifyCurrentAsync(IProgress<InstallProgress>? progress = null, CancellationToken ct = default) {
        using var operation = Store.AcquireOperationLock();
        var current = Store.Current ?? throw new InvalidOperationException("No installation.");
        var release = ReadInstalledRelease(current);
        return await FileVerification.VerifyAsync(Store.VersionDirectory(current.VersionId), release.Manifest, progress, ct, deep: false, authoritative: false);
    }
    public VerifiedRelease InstalledRelease() { using var operation = Store.AcquireOperationLock(); return ReadInstalledRelease(Store.Current ?? throw new InvalidOperationException("No installation.")); }
    private VerifiedRelease ReadInstalledRelease(ActiveVersion current) {
        var release = VerifiedRelease.Verify(StateFiles.ReadBytes(Store.ReleasePath(current.Fingerprint)), _trustedKeys);
        if (release.Fingerprint != current.Fingerprint) throw new InvalidDataException("Active manifest mismatch.");
        return release;
    }
    /// <summary>
    /// Blocks belonging to any pending transaction are kept whatever the limit, so pruning cannot
    /// force a resumed install to download them again.
    /// </summary>
    public CacheCleanupResult TrimCache(long limit) {
        using var operation = Store.AcquireOperationLock();
        var needed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var journal in Store.Journals().Where(j => InstallationStore.IsPending(j.State))) foreach (var block in LoadRelease(journal).Manifest.Files.SelectMany(f => f.Blocks)) needed.Add(block.Sha256);
        var result = CacheMaintenance.Prune(Store.CacheRoot, limit, needed); Store.RemoveEmptyWorkDirectories(); return result;
    }
    public IReadOnlyList<LocalGameCandidate> GetInstalledGames() {
        var candidates = new List<LocalGameCandidate>(); var active = Store.Current;
        // Lists the active version first, then newer completions first. Entries that fail
        // verification, lack a launch file, or have a file whose size differs are skipped; only
        // sizes are compared, not hashes.
        foreach (var journal in Store.Journals().Where(j => j.State == InstallState.Completed).OrderByDescending(j => j.TransactionId == active?.VersionId).ThenByDescending(j => j.CreatedUtc)) {
            try {
                var release = VerifiedRelease.Verify(StateFiles.ReadBytes(Store.ReleasePath(journal.Fingerprint)), _trustedKeys);
                if (release.Fingerprint != journal.Fingerprint || release.Manifest.LaunchFile is not { } launch) continue;
                var folder = Store.VersionDirectory(journal.TransactionId);
                if (!release.Manifest.Files.All(file => { var path = SafePaths.Resolve(folder, file.Path); return File.Exists(path) && new FileInfo(path).Length == file.Length; })) continue;
                var executable = SafePaths.Resolve(folder, launch); SafePaths.RejectReparsePoints(executable);
                if (File.Exists(executable)) candidates.Add(new(executable, folder, release.Manifest.ReleaseId));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException or JsonException) { }
        }
        return candidates;
    }

    /// <summary>
    /// Runs without the operation lock and opens the cache read-only, so an estimate never changes
    /// stored state.
    /// </summary>
    public async Task<long> EstimateDownloadAsync(VerifiedRelease supplied, IBlockSource source, CancellationToken ct = default) {
        ct.ThrowIfCancellationRequested();
        var release = VerifiedRelease.Verify(supplied.Envelope, _trustedKeys);
        var manifest = release.Manifest;
        var current = Store.Current;
        LocalBlockIndex? local = null;
        if (current != null && Directory.Exists(Store.VersionDirectory(current.VersionId))) {
            var oldRelease = VerifiedRelease.Verify(StateFiles.ReadBytes(Store.ReleasePath(current.Fingerprint)), _trustedKeys);
            if (oldRelease.Fingerprint != current.Fingerprint) throw new InvalidDataException("Active manifest mismatch.");
            local = LocalBlockIndex.FromManifest(Store.VersionDirectory(current.VersionId), oldRelease, manifest, ct);
        }
        var cache = Directory.Exists(Store.CacheRoot) ? new BlockStore(Store.CacheRoot, createReadOnly: true) : null;
        var missing = new List<Block>();
        // Blocks are counted once per hash, since reassembly can write the same bytes wherever
        // that hash appears.
        var blocks = manifest.Files.SelectMany(f => f.Blocks).DistinctBy(b => b.Sha256);
        foreach (var block in blocks) {
            ct.ThrowIfCancellationRequested();
            if (local?.Locations.ContainsKey(block.Sha256) == true) continue;
            if (cache != null && await cache.TryReadAsync(block, ct) != null) continue;
            missing.Add(block);
        }
        // If the active version changed while blocks were being checked, the estimate is discarded
        // because its reuse figures may not hold.
        if (Store.Current != current) throw new IOException("Installation changed during download estimate.");
        // A non-network source needs no download, so the estimate is 0.
        if (!source.IsNetwork) return 0;
        if (source is IPlannedBlockSource planned) {
            planned.Plan(missing);
            await planned.PrepareAsync(ct);
            // When the planned source gives no network figure, the raw size of the missing blocks
            // is used.
            return planned.PlannedNetworkBytes ?? missing.Sum(b => b.Length);
        }
        return missing.Sum(b => b.Length);
    }
}
