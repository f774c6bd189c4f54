/*
 * Checks installed files against a release: a shallow pass compares sizes, a deep pass also
 * hashes. LocalBlockIndex finds the blocks of the new release that an installed version already
 * holds, so an update copies them from disk instead of downloading.
 */
using System.Security.Cryptography;

namespace Parasites.PatchCore.Installation;

internal static class FileVerification
{
    public static async Task<bool> MatchesAsync(string path, ReleaseFile file, CancellationToken ct)
    {
        SafePaths.RejectReparsePoints(path);
        if (!File.Exists(path)) return false;
        await using var stream = WindowsPathLease.OpenReadable(path);
        return stream.Length == file.Length && Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct)) == file.Sha256;
    }

    public static async Task<VerificationResult> VerifyAsync(string folder, ReleaseManifest manifest, IProgress<InstallProgress>? progress, CancellationToken ct, bool deep, bool authoritative = true)
    {
        var damaged = new List<string>(); long total = manifest.Files.Sum(f => f.Length), done = 0;
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = SafePaths.Resolve(folder, file.Path);
            var ok = deep ? await MatchesAsync(path, file, ct) : File.Exists(path) && new FileInfo(path).Length == file.Length;
            if (!ok) damaged.Add(file.Path);
            done += file.Length;
            progress?.Report(new(InstallState.Verifying, done, total, 0, 0, currentPath: file.Path));
        }
        return new([.. damaged], done, authoritative && deep);
    }
}

internal sealed class LocalBlockIndex
{
    public Dictionary<string, (string Path, long Offset, int Length)> Locations { get; } = new(StringComparer.Ordinal);

    /// <summary>Indexes blocks of files whose size still matches the old release; the bytes are hashed when read.</summary>
    public static LocalBlockIndex FromManifest(string folder, VerifiedRelease installed, ReleaseManifest next, CancellationToken ct)
    {
        var wanted = next.Files.SelectMany(f => f.Blocks).Select(b => b.Sha256).ToHashSet(StringComparer.Ordinal);
        var index = new LocalBlockIndex();
        foreach (var file in installed.Manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = SafePaths.Resolve(folder, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Length) continue;
            long offset = 0;
            foreach (var block in file.Blocks) { if (wanted.Contains(block.Sha256)) index.Locations.TryAdd(block.Sha256, (path, offset, block.Length)); offset += block.Length; }
        }
        return index;
    }

    public async ValueTask<byte[]?> TryReadAsync(Block block, CancellationToken ct)
    {
        if (!Locations.TryGetValue(block.Sha256, out var at) || at.Length != block.Length) return null;
        try
        {
            await using var stream = WindowsPathLease.OpenReadable(at.Path, randomAccess: true);
            stream.Position = at.Offset; var bytes = new byte[at.Length];
            await stream.ReadExactlyAsync(bytes, ct);
            return BlockStore.Hash(bytes) == block.Sha256 ? bytes : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}

internal static class DownloadRetryPolicy
{
    /// <summary>The server's Retry-After, as a delay or a date, capped at one minute.</summary>
    public static TimeSpan RetryAfter(System.Net.Http.Headers.HttpResponseHeaders headers)
    {
        var delay = headers.RetryAfter?.Delta ?? (headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : TimeSpan.Zero);
        return delay < TimeSpan.Zero ? TimeSpan.Zero : delay > TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : delay;
    }

    /// <summary>Waits the larger of the requested delay and an exponential backoff of 0.5 s, 1 s, 2 s … for the attempt.</summary>
    public static Task WaitAsync(int attempt, TimeSpan delay, CancellationToken ct)
    {
        var backoff = attempt <= 0 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(500 * Math.Pow(2, Math.Min(attempt - 1, 6)));
        var wait = delay > backoff ? delay : backoff;
        return wait > TimeSpan.Zero ? Task.Delay(wait, ct) : Task.CompletedTask;
    }
}
