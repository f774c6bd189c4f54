/*
 * Content-addressed block cache: each block is stored as xx/<sha256>.raw, where xx are the first
 * two hash characters. Reads verify length and hash and treat a damaged entry as missing; writes
 * verify the bytes first and replace atomically. With createReadOnly the constructor creates
 * nothing, so an estimate or an existing folder is only read until a write happens.
 */
using System.Security.Cryptography;
using Parasites.PatchCore.Distribution;

namespace Parasites.PatchCore.Installation;

public sealed record Block(string Sha256, int Length);

public sealed class BlockStore
{
    private readonly bool _enforceQuota;
    public string Root { get; }
    public BlockStore(string root, bool createReadOnly = false, bool enforceQuota = false)
    {
        Root = Path.GetFullPath(root); _enforceQuota = enforceQuota; SafePaths.RejectReparsePoints(Root);
        if (!createReadOnly) WindowsPathLease.Directory(Root, true).Dispose();
    }

    public static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public string PathFor(string hash) => ManifestValidator.IsHash(hash) ? SafePaths.Resolve(Root, hash[..2] + "/" + hash + ".raw") : throw new InvalidDataException("Invalid block hash.");

    public async ValueTask<byte[]?> TryReadAsync(Block block, CancellationToken ct)
    {
        var path = PathFor(block.Sha256);
        if (!File.Exists(path) || block.Length is <= 0 or > ManifestValidator.MaxBlockBytes) return null;
        try
        {
            await using var stream = WindowsPathLease.OpenReadable(path, delete: true);
            if (stream.Length != block.Length) return null;
            var bytes = new byte[block.Length];
            await stream.ReadExactlyAsync(bytes, ct);
            return Hash(bytes) == block.Sha256 ? bytes : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>With enforceQuota a block over the 1 MiB cache entry size is refused.</summary>
    public ValueTask WriteAsync(Block block, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (bytes.Length != block.Length || Hash(bytes.Span) != block.Sha256) throw new InvalidDataException("Block does not match its hash.");
        if (_enforceQuota && block.Length > ManifestValidator.MaxBlockBytes) throw new InvalidDataException("Block exceeds the cache entry size.");
        ReleaseRepository.WriteAtomic(PathFor(block.Sha256), bytes.ToArray());
        return ValueTask.CompletedTask;
    }
}

public sealed record CacheCleanupResult(int RemovedBlocks, long RemovedBytes, long RemainingBytes);

public static class CacheMaintenance
{
    /// <summary>
    /// Deletes the least recently written canonical blocks that are not needed until the cache
    /// holds at most limit bytes, then removes emptied folders; limit 0 empties it of all but the
    /// needed blocks and other files.
    /// </summary>
    public static CacheCleanupResult Prune(string root, long limit, IReadOnlyCollection<string> needed)
    {
        if (!Directory.Exists(root)) return new(0, 0, 0);
        using var lease = WindowsPathLease.Directory(root, false);
        var blocks = SafePaths.EnumerateFiles(root).Select(p => new FileInfo(p))
            .Where(f => ManifestValidator.IsHash(Path.GetFileNameWithoutExtension(f.Name)) && f.Extension == ".raw" && f.Directory!.Name == f.Name[..2] && Path.GetDirectoryName(f.DirectoryName) == Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)))
            .OrderBy(f => f.LastWriteTimeUtc).ToList();
        long total = blocks.Sum(f => f.Length), removedBytes = 0; int removed = 0;
        foreach (var file in blocks)
        {
            if (total <= limit) break;
            if (needed.Contains(Path.GetFileNameWithoutExtension(file.Name))) continue;
            WindowsPathLease.DeleteFile(file.FullName); total -= file.Length; removedBytes += file.Length; removed++;
            WindowsPathLease.TryDeleteEmptyDirectory(file.DirectoryName!);
        }
        if (limit == 0) WindowsPathLease.TryDeleteEmptyDirectory(root);
        return new(removed, removedBytes, total);
    }
}
