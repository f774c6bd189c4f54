/*
 * Carries game saves into a newly installed version. Saves live in fixed folders of a game tree,
 * so a release may never ship files there. The source is the previous version, else the local
 * game folder a pending install imported from, else the version whose saves were retained at
 * uninstall. Files are staged under the transaction and moved in; a different file already at a
 * save path is never overwritten: both copies stay and the conflict is reported.
 */
namespace Parasites.PatchCore.Installation;

/// <summary>
/// Finds a source tree for game saves and copies its save files into a new version's tree without
/// replacing existing ones. SourceRoot uses the journal's previous version when there is one, else
/// a per-transaction local-import record, else the validated retained-save source. The import
/// record is created by RegisterImportSource with ScanComplete false and is marked complete by
/// CompleteImportScan. ReadImport refuses a record whose source is not fully qualified.
/// EstimateCopyBytes and CopyAsync walk the same file list from SaveFiles.
/// </summary>
internal static class SaveDataMigration
{
    /// <summary>
    /// Entries are relative to a game root and use forward slashes. ValidatePayload and SaveFiles
    /// both walk this list, so a root added here is forbidden in releases and is also copied.
    /// </summary>
    internal static readonly string[] SaveRoots = ["Saved", "SaveGames", "TheParasites/Saved", "TheParasites/SaveGames"];
    private sealed record LocalImport(string Source, bool ScanComplete);

    public static void ValidatePayload(ReleaseManifest manifest)
    {
        // Backslashes are normalised and the root plus a slash is matched ignoring case. For
        // example, saved\x.sav is refused, while SavedGames/x and a top-level file named Saved
        // pass.
        if (manifest.Files.Any(f => SaveRoots.Any(root => f.Path.Replace('\\', '/').StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException("A release may not ship files in save folders.");
    }

    public static string? SourceRoot(InstallationStore store, InstallJournal journal, IReadOnlyDictionary<string, byte[]> trustedKeys)
    {
        // A previous version takes priority even when its folder is gone. The result is then null,
        // and neither the import record nor the retained saves are consulted.
        if (journal.PreviousVersion is { } previous) { var folder = store.VersionDirectory(previous); return Directory.Exists(folder) ? folder : null; }
        var import = ReadImport(store, journal.TransactionId);
        if (import is not null && Directory.Exists(import.Source)) return import.Source;
        return RetainedSaveState.ReadValidatedSource(store, trustedKeys);
    }

    /// <summary>
    /// Sizes the same files CopyAsync copies and checks for cancellation once per file. A null
    /// source costs zero bytes.
    /// </summary>
    public static long EstimateCopyBytes(string? sourceRoot, CancellationToken ct) => sourceRoot is null ? 0 : SaveFiles(sourceRoot).Sum(f => { ct.ThrowIfCancellationRequested(); return new FileInfo(f.Path).Length; });

    public static async Task CopyAsync(string sourceRoot, string targetRoot, string scratch, IDiskSpace disk, long reserve, CancellationToken ct)
    {
        var files = SaveFiles(sourceRoot).ToArray();
        // checked makes an overflowing total throw instead of wrapping. The reserve is added to
        // the size of the files.
        var required = checked(files.Sum(f => new FileInfo(f.Path).Length) + reserve);
        if (files.Length > 0 && disk.AvailableBytes(targetRoot) < required) throw new Commands.InsufficientSpaceException(required, disk.AvailableBytes(targetRoot), targetRoot);
        string? conflict = null;
        foreach (var (path, relative) in files)
        {
            ct.ThrowIfCancellationRequested();
            var target = SafePaths.Resolve(targetRoot, relative);
            if (File.Exists(target))
            {
                var existing = await File.ReadAllBytesAsync(target, ct); var incoming = await File.ReadAllBytesAsync(path, ct);
                // An identical file is skipped without complaint. Only the first differing path is
                // kept, and the loop goes on so every other file is still copied before the
                // conflict is thrown.
                if (!existing.AsSpan().SequenceEqual(incoming)) conflict ??= relative;
                continue;
            }
            // Each file is first written to scratch and flushed to disk, then moved into place, so
            // a partly written file never sits at the save path. The source's last write time is
            // carried over.
            var staged = SafePaths.Resolve(scratch, relative);
            using (WindowsPathLease.Parent(staged, true))
            await using (var input = WindowsPathLease.OpenReadable(path))
            await using (var output = WindowsPathLease.OpenWritable(staged, overwrite: true))
            { await input.CopyToAsync(output, ct); output.Flush(true); }
            File.SetLastWriteTimeUtc(staged, File.GetLastWriteTimeUtc(path));
            // Move is called without overwrite, so a file that appeared at the target after the
            // existence check makes this throw.
            using (WindowsPathLease.Parent(target, true)) WindowsPathLease.Move(staged, target);
        }
        if (Directory.Exists(scratch)) InstallationStore.RemoveEmptyTree(scratch);
        if (conflict is not null) throw new PortableSaveConflictException(conflict);
    }

    public static void RegisterImportSource(InstallationStore store, string transactionId, string sourceRoot)
    {
        // Registering the same folder again, compared ignoring case, rewrites the record with
        // ScanComplete reset to false. A different folder is refused.
        if (ReadImport(store, transactionId) is { } existing && !existing.Source.Equals(sourceRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This installation already imports from another folder.");
        StateFiles.Write(store.TransactionFile(transactionId, "local-import.json"), new LocalImport(sourceRoot, false));
    }

    public static string? IncompleteImportSource(InstallationStore store, string transactionId) =>
        ReadImport(store, transactionId) is { ScanComplete: false } import && Directory.Exists(import.Source) ? import.Source : null;

    public static void CompleteImportScan(InstallationStore store, string transactionId, string sourceRoot)
    {
        var import = ReadImport(store, transactionId);
        // The argument is made absolute before it is compared with the stored source, ignoring
        // case.
        if (import is null || !import.Source.Equals(Path.GetFullPath(sourceRoot), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Import source changed.");
        StateFiles.Write(store.TransactionFile(transactionId, "local-import.json"), import with { ScanComplete = true });
    }

    private static LocalImport? ReadImport(InstallationStore store, string transactionId)
    {
        var path = store.TransactionFile(transactionId, "local-import.json");
        if (!File.Exists(path)) return null;
        // Import records are read under a 32 KiB limit.
        var import = StateFiles.Read<LocalImport>(path, 32 * 1024);
        return Path.IsPathFullyQualified(import.Source) ? import : throw new InvalidDataException("Invalid import record.");
    }

    private static IEnumerable<(string Path, string Relative)> SaveFiles(string root)
    {
        foreach (var saveRoot in SaveRoots)
        {
            var folder = SafePaths.Resolve(root, saveRoot);
            if (!Directory.Exists(folder)) continue;
            // Each save folder is checked for reparse points before it is enumerated. Relative
            // paths keep the save-root prefix and use forward slashes, so they resolve to the same
            // place under the target.
            SafePaths.RejectReparsePoints(folder);
            foreach (var file in SafePaths.EnumerateFiles(folder)) yield return (file, Path.GetRelativePath(root, file).Replace('\\', '/'));
        }
    }
}
