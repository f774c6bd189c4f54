/*
 * Holds an immutable dry-run result for removing files under a root. The internal constructor
 * turns every input sequence into a sorted read-only array. The public file list and byte total
 * both come from the sorted candidates, so they always agree. Callers see only each file's path
 * and size, while the candidate identities stay internal.
 */
namespace Parasites.PatchCore.Installation;

using System.Collections.ObjectModel;
using Parasites.PatchCore.Native;

/// <summary>
/// Exact filesystem graph prepared by the maintenance dry run.
/// </summary>
public sealed class InstallationMaintenancePlan
{
    internal object Owner { get; }
    internal ReadOnlyCollection<Candidate> Candidates { get; }
    internal ReadOnlyCollection<string> Directories { get; }
    internal string StateFingerprint { get; }

    public string Root { get; }
    public MaintenanceKind Kind { get; }
    public SaveRemovalPolicy SavePolicy { get; }
    public VersionRetention Retention { get; }
    public string? TargetVersionId { get; }
    public IReadOnlyList<MaintenanceFile> Files { get; }
    public long BytesToRemove { get; }
    public IReadOnlyList<string> PreservedPaths { get; }
    public IReadOnlyList<string> ProtectedVersionIds { get; }
    public IReadOnlyList<string> SaveDirectories { get; }

    internal InstallationMaintenancePlan(object owner, string root, MaintenanceKind kind,
        SaveRemovalPolicy saves, IEnumerable<Candidate> candidates, IEnumerable<string> directories,
        IEnumerable<string> preserved, IEnumerable<string> protectedVersions,
        IEnumerable<string> saveDirectories, string stateFingerprint, VersionRetention retention,
        string? targetVersionId = null)
    {
        Owner = owner;
        Root = root;
        Kind = kind;
        SavePolicy = saves;
        StateFingerprint = stateFingerprint;
        Retention = retention;
        TargetVersionId = targetVersionId;
        // Sorting candidates case-insensitively by path gives Files a stable order; duplicate
        // paths are not removed here.
        Candidates = Array.AsReadOnly([.. candidates.OrderBy(c => c.Path, StringComparer.OrdinalIgnoreCase)]);
        // Longest path first puts each child before its parent, e.g. C:\g\a\b (8 chars) before
        // C:\g\a (6), so folders can be emptied bottom-up; paths differing only in case collapse
        // to the first seen.
        Directories = Array.AsReadOnly([.. directories.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(p => p.Length)]);
        Files = Array.AsReadOnly([.. Candidates.Select(c => new MaintenanceFile(c.Path, c.Identity.Length))]);
        BytesToRemove = Candidates.Sum(c => c.Identity.Length);
        PreservedPaths = Array.AsReadOnly([.. preserved.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)]);
        // Version ids are sorted case-sensitively and, unlike the path lists, are not
        // de-duplicated.
        ProtectedVersionIds = Array.AsReadOnly([.. protectedVersions.Order(StringComparer.Ordinal)]);
        SaveDirectories = Array.AsReadOnly([.. saveDirectories.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)]);
    }

    /// <summary>
    /// Pairs a path with the identity whose Length supplies the reported size.
    /// </summary>
    internal sealed record Candidate(string Path, WindowsPathLease.FileIdentity Identity);
}
