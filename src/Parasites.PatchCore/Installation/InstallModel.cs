/*
 * Records, settings and outcomes of installs and maintenance as stored in journals and shown to
 * callers, and the contracts the engine calls for blocks, download rights, disk space and the
 * running game.
 */
using Parasites.PatchCore.Commands;
using Parasites.PatchCore.Diagnostics;

namespace Parasites.PatchCore.Installation;

public enum InstallState { Created, Planning, Fetching, Assembling, Verifying, Ready, Committing, WaitingForGame, Paused, Cancelled, Failed, Completed }

public enum InstallCheckpoint
{
    JournalCreated, BlockStored, FileBlockWritten, FileVerified, BeforeVersionMove, VersionMoved, BeforePointerWrite,
    ActivationPrepared, PreviousGameMoved, GamePlaced, PointerWritten, Completed
}

public sealed record ActiveVersion(string VersionId, string Fingerprint, string ReleaseId, long Sequence, string? LaunchFile);
public sealed record InstallJournal(int Schema, string TransactionId, string Fingerprint, string? PreviousVersion, InstallState State, DateTimeOffset CreatedUtc);
public sealed record InstallOptions(long BytesPerSecond, long CacheLimitBytes, long DiskReserveBytes);
public sealed record InstallResult(string TransactionId, InstallState State, long FetchedBytes, long ReusedBytes);

/// <summary>One progress report; Completed of Total is the phase's own measure (bytes checked, fetched or written).</summary>
public sealed record InstallProgress(InstallState State, long Completed, long Total, long SourceBytes, long NetworkBytes,
    long RequiredFreeBytes = 0, double? BytesPerSecond = 0, string? currentPath = null, InstallSpacePlan? Space = null,
    double? NetworkBytesPerSecond = null, long DiskBytesWritten = 0, TransferDiagnostic? Transfer = null)
{
    private readonly string? currentPath = currentPath;
    public string? CurrentPath => currentPath;
}

/// <summary>Pause keeps the transaction resumable; Cancel ends it.</summary>
public sealed class InstallControl : IDisposable
{
    private readonly CancellationTokenSource _source = new();
    public CancellationToken Token => _source.Token;
    public bool IsCancellation { get; private set; }
    public void Pause() => _source.Cancel();
    public void Cancel() { IsCancellation = true; _source.Cancel(); }
    public void Dispose() => _source.Dispose();
}

public enum VersionRetention { Previous, CurrentOnly, All }
public enum SaveRemovalPolicy { Preserve, Local, LocalAndShared }
public enum MaintenanceKind { Cleanup, Uninstall, RemoveVersion }
public sealed record MaintenanceFile(string Path, long Length);
public sealed record MaintenanceResult(int RemovedFiles, long RemovedBytes, int RemovedDirectories, bool Uninstalled);
public sealed record LocalGameCandidate(string Executable, string Folder, string ReleaseId);

public interface IBlockSource : IDisposable
{
    bool IsNetwork { get; }
    long NetworkBytesRead { get; }
    TransferDiagnostic? TransferDiagnostics => null;
    ValueTask<byte[]> FetchAsync(Block block, CancellationToken ct);
}

/// <summary>A source that is told every missing block first and may fetch them in ranges.</summary>
public interface IPlannedBlockSource : IBlockSource
{
    long? PlannedNetworkBytes { get; }
    void Plan(IReadOnlyList<Block> missing);
    ValueTask PrepareAsync(CancellationToken ct) => ValueTask.CompletedTask;
    ValueTask FetchPlannedAsync(Func<Block, byte[], CancellationToken, ValueTask> store, long bytesPerSecond, CancellationToken ct);
}

public interface IInstallAuthorization { Task AuthorizeNewAsync(VerifiedRelease release, CancellationToken ct); }
public interface IDiskSpace { long AvailableBytes(string path); }
/// <summary>recursive: false looks only at executables directly in the folder, true at any below it.</summary>
public interface IGameActivity { bool IsRunning(string root); bool IsRunningInFolder(string folder, bool recursive); }

public sealed class DownloadNotAuthorizedException() : IOException("The account may not download this release.");
public sealed class DownloadInterruptedException(string message, Exception? inner) : IOException(message, inner);
