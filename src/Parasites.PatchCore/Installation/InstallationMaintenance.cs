/*
 * Plans and carries out deletions inside a managed installation root in two phases. A plan method
 * takes the operation lock and calls BuildPlan. BuildPlan checks the install marker, reads the
 * transaction journals and chooses which versions to keep. It then verifies their signed manifests
 * and walks their trees, sorting every path into removal candidates (with their file identities),
 * directories that may be emptied, or preserved paths. Execute accepts only a plan from this same
 * instance. It takes both store locks, refuses while the game runs, and rebuilds the plan,
 * rejecting the preview unless the rebuilt plan matches it exactly before anything is deleted.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Parasites.PatchCore.Installation;
public sealed class InstallationMaintenance
{
    /// <summary>
    /// The trusted keys are copied into a new dictionary with each byte array duplicated by
    /// ToArray, so later changes to the caller's arrays do not affect manifest verification.
    /// </summary>
    private readonly InstallationStore _store; private readonly Dictionary<string,byte[]> _trust; private readonly IGameActivity _game; private readonly string _sharedSaves;
    /// <summary>
    /// The shared save folder is LocalApplicationData\TheParasites\Saved, or the same path under
    /// the given folder. It must not overlap the store root. With a direct game directory, the
    /// game, work and versions roots must also be separate from each other and from the saves.
    /// </summary>
    public InstallationMaintenance(InstallationStore store,IReadOnlyDictionary<string,byte[]> trustedKeys,IGameActivity game,string? localApplicationData=null)
    {_store=store;_trust=trustedKeys.ToDictionary(k=>k.Key,k=>k.Value.ToArray());_game=game;_sharedSaves=Path.GetFullPath(Path.Combine(localApplicationData??Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TheParasites","Saved"));SafePaths.RequireSeparateTrees([_store.Root,_sharedSaves]);if(_store.UsesDirectGameDirectory)SafePaths.RequireSeparateTrees([_store.GameDirectory,_store.WorkRoot,_store.VersionsRoot,_sharedSaves]);}
    /// <summary>
    /// Cleanup never removes saves. The retention value decides how many older completed versions
    /// survive, and undefined enum values are rejected before locking.
    /// </summary>
    public InstallationMaintenancePlan PlanCleanup(VersionRetention retention=VersionRetention.Previous){if(!Enum.IsDefined(retention))throw new ArgumentOutOfRangeException(nameof(retention));using var _=_store.AcquireOperationLock();return BuildPlan(MaintenanceKind.Cleanup,SaveRemovalPolicy.Preserve,retention);} 
    public InstallationMaintenancePlan PlanUninstall(SaveRemovalPolicy savePolicy=SaveRemovalPolicy.Preserve){if(!Enum.IsDefined(savePolicy))throw new ArgumentOutOfRangeException(nameof(savePolicy));using var _=_store.AcquireOperationLock();return BuildPlan(MaintenanceKind.Uninstall,savePolicy);} 
    /// <summary>
    /// The version id is validated inside BuildPlan, under the lock, against the journals read at
    /// that moment.
    /// </summary>
    public InstallationMaintenancePlan PlanRemoveVersion(string versionId)
    {
        using var _=_store.AcquireOperationLock();return BuildPlan(MaintenanceKind.RemoveVersion,SaveRemovalPolicy.Preserve,targetVersionId:versionId);
    }
    /// <summary>
    /// Locks are taken operation first, then activation, and both are held until every deletion and
    /// the work-directory pass have finished.
    /// </summary>
    public MaintenanceResult Execute(InstallationMaintenancePlan plan)
    {ArgumentNullException.ThrowIfNull(plan);if(plan.Owner!=this)throw new InvalidOperationException("Use a preview produced by this maintenance instance.");
     using var _=_store.AcquireOperationLock();using var __=_store.AcquireActivationLock();
     // The extra check on the whole root with the other flag applies only when shared saves are
     // about to be deleted.
     if(_game.IsRunning(_store.Root)||_game.IsRunningInFolder(_store.GameDirectory,false)||_game.IsRunningInFolder(_store.VersionsRoot,false)||plan.SavePolicy==SaveRemovalPolicy.LocalAndShared&&_game.IsRunningInFolder(_store.Root,true))throw new InvalidOperationException("Close the game before maintenance.");
     // Rebuilding under the locks catches any change since the preview. The fingerprint and every
     // list must match in order, otherwise IOException is thrown before anything is deleted.
     var fresh=BuildPlan(plan.Kind,plan.SavePolicy,plan.Retention,plan.TargetVersionId);
     if(plan.StateFingerprint!=fresh.StateFingerprint||!plan.Candidates.SequenceEqual(fresh.Candidates)||!plan.Directories.SequenceEqual(fresh.Directories)||!plan.PreservedPaths.SequenceEqual(fresh.PreservedPaths))throw new IOException("Maintenance preview is stale; inspect the installation again.");
     int removed=0;long bytes=0;int empty=0;
     // For an uninstall, the current version's save state is recorded before the game directory is
     // removed.
     if(plan.Kind==MaintenanceKind.Uninstall&&_store.Current is {} currentForSave)RetainedSaveState.Save(_store,currentForSave);
     if(plan.Kind==MaintenanceKind.Uninstall)_store.RemoveGameDirectory();else _store.RefreshGameDirectory();
     string pointer=SafePaths.Resolve(_store.Root,"current.json");
     // The candidate for current.json sorts to the front, so the active pointer is deleted before
     // any version file. Each deletion receives the identity recorded at planning, and the byte
     // total adds those recorded lengths. A throw here stops the loop, and the counts gathered so
     // far are not returned.
     foreach(var file in plan.Candidates.OrderBy(c=>c.Path.Equals(pointer,StringComparison.OrdinalIgnoreCase)?0:1)){WindowsPathLease.DeleteFileIfUnchanged(file.Path,file.Identity,true);removed++;bytes+=file.Identity.Length;}
     // A directory is counted only when it still exists and the empty-directory delete succeeds;
     // directories that still hold preserved entries stay.
     foreach(var dir in plan.Directories)if(Directory.Exists(dir)&&WindowsPathLease.TryDeleteEmptyDirectory(dir))empty++;
     // After deletion, any local save folder still on disk aborts the operation. The shared folder
     // also counts when LocalAndShared was chosen. The retained save record is cleared only when
     // all of them are gone.
     if(plan.Kind==MaintenanceKind.Uninstall&&plan.SavePolicy!=SaveRemovalPolicy.Preserve)
     {if(plan.SaveDirectories.Any(path=>(plan.SavePolicy==SaveRemovalPolicy.LocalAndShared||!path.Equals(_sharedSaves,StringComparison.OrdinalIgnoreCase))&&Directory.Exists(path)))throw new IOException("Save folders changed during removal; remaining saves and recovery metadata were preserved.");RetainedSaveState.Clear(_store);}
     _store.RemoveEmptyWorkDirectories();
     return new MaintenanceResult(removed,bytes,empty,plan.Kind==MaintenanceKind.Uninstall);
    }
    /// <summary>
    /// Works only on Windows. Used both for previews and for the fresh rebuild in Execute, so its
    /// output must be deterministic for an unchanged installation.
    /// </summary>
    private InstallationMaintenancePlan BuildPlan(MaintenanceKind kind,SaveRemovalPolicy saves,VersionRetention retention=VersionRetention.Previous,string? targetVersionId=null)
    {if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("Safe maintenance requires Windows.");
     // The root stays leased for the whole of planning, including every Walk below.
     using var _=WindowsPathLease.Directory(_store.Root);_store.ValidateWorkingDirectories();
     // The marker file is read with a 32 KiB limit, and only product "the-parasites" with schema 1
     // or 2 is accepted.
     var marker=StateFiles.Read<ManagedGameLayout.Marker>(SafePaths.Resolve(_store.Root,ManagedGameLayout.MarkerName),32768);
     if(marker.Product!="the-parasites"||(marker.Schema is not 1 and not 2))throw new InvalidDataException("Unmanaged installation root.");
     // All path sets ignore case to match Windows paths. visitedEntries is shared by every Walk,
     // so the 500,000 limit covers the whole plan.
     var candidates=new Dictionary<string,InstallationMaintenancePlan.Candidate>(StringComparer.OrdinalIgnoreCase);var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var preserved=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var saveDirs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);int visitedEntries=0;
     // Any root entry not in this set is preserved and never touched.
     var journals=ReadJournals(preserved);HashSet<string> rootEntries=new(StringComparer.OrdinalIgnoreCase){ManagedGameLayout.MarkerName,".retained-saves.json","current.json","game-location.json","activation.json","working-directories.json","operation.lock","activation.lock","versions","transactions","releases","cache"};
     foreach(string entry in Directory.EnumerateFileSystemEntries(_store.Root))if(!rootEntries.Contains(Path.GetFileName(entry)))preserved.Add(entry);
     var active=_store.Current;
     var keepVersions=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
     // The target must be a 32-digit GUID in N format, must not be active, and must have a
     // Completed journal, with no pending journal anywhere. Every other journal is kept, so only
     // the target version's files can become candidates.
     if(kind==MaintenanceKind.RemoveVersion)
     {if(targetVersionId==null||!Guid.TryParseExact(targetVersionId,"N",out var _)||active?.VersionId==targetVersionId||journals.Any(j=>InstallationStore.IsPending(j.State))||!journals.Any(j=>j.TransactionId==targetVersionId&&j.State==InstallState.Completed))throw new InvalidOperationException("Only a completed inactive version can be removed, with no pending installation.");foreach(var j in journals.Where(j=>j.TransactionId!=targetVersionId))keepVersions.Add(j.TransactionId);}
     if(kind==MaintenanceKind.Uninstall&&journals.Any(j=>InstallationStore.IsPending(j.State)))throw new InvalidOperationException("Cancel or finish pending installations before uninstalling.");
     // Example: active B whose journal names A as previous, plus completed C. Previous keeps B and
     // A and removes C. CurrentOnly keeps only B, and All keeps all three. Versions referenced by
     // pending journals, and their previous versions, always survive cleanup.
     if(kind==MaintenanceKind.Cleanup)
     {if(active is not null){keepVersions.Add(active.VersionId);var previous=journals.FirstOrDefault(j=>j.TransactionId==active.VersionId)?.PreviousVersion;if(previous!=null&&retention!=VersionRetention.CurrentOnly)keepVersions.Add(previous);}
      if(retention==VersionRetention.All)foreach(var j in journals.Where(j=>j.State==InstallState.Completed))keepVersions.Add(j.TransactionId);
      foreach(var j in journals.Where(j=>InstallationStore.IsPending(j.State))){keepVersions.Add(j.TransactionId);if(j.PreviousVersion!=null)keepVersions.Add(j.PreviousVersion);}}
     // The active version's signed release (read with a 24 MiB limit) must agree with the stored
     // fingerprint, sequence, release id and launch file, and a journal must record the same
     // fingerprint.
     if(active is not null)
     {var releaseBytes=StateFiles.ReadBytes(_store.ReleasePath(active.Fingerprint),VerifiedRelease.MaxEnvelope);var verified=VerifiedRelease.Verify(releaseBytes,_trust);var manifest=verified.Manifest;if(verified.Fingerprint!=active.Fingerprint||manifest.Sequence!=active.Sequence||manifest.ReleaseId!=active.ReleaseId||manifest.LaunchFile!=active.LaunchFile)throw new InvalidDataException("Active release metadata does not match its signed manifest.");if(!journals.Any(j=>j.TransactionId==active.VersionId&&j.Fingerprint==active.Fingerprint))throw new InvalidDataException("The active version has no matching installer journal.");}
     // Each version not kept has its manifest verified first. Unexpected entries in its
     // transaction folder are preserved. Staged files and partials are considered only for
     // cancelled journals or an uninstall.
     foreach(var journal in journals)if(!keepVersions.Contains(journal.TransactionId)&&!(kind==MaintenanceKind.Cleanup&&InstallationStore.IsPending(journal.State))){var manifest=LoadRelease(journal).Manifest;foreach(var entry in Directory.EnumerateFileSystemEntries(_store.TransactionDirectory(journal.TransactionId))){string name=Path.GetFileName(entry);if(name is not ("journal.json"or"manifest.signed.json"or"files"or"partials"or"quarantine"))preserved.Add(entry);}var dir=_store.VersionDirectory(journal.TransactionId);if(Directory.Exists(dir))TrackExtracted(dir,manifest,saves);if(journal.State==InstallState.Cancelled||kind==MaintenanceKind.Uninstall){
     string files=_store.TransactionFile(journal.TransactionId,"files");if(Directory.Exists(files))TrackExtracted(files,manifest,saves);
     // A partial is removable only when it sits directly in the partials folder, is named
     // hash(UTF-8 path)+".part" for a manifest file, and is no longer than that file. Only the
     // partials folder itself may be emptied.
     string partials=_store.TransactionFile(journal.TransactionId,"partials");if(Directory.Exists(partials)){var known=manifest.Files.ToDictionary(f=>BlockStore.Hash(System.Text.Encoding.UTF8.GetBytes(f.Path))+".part",StringComparer.OrdinalIgnoreCase);Walk(partials,path=>{ReleaseFile? release;if(Path.GetDirectoryName(path).Equals(partials,StringComparison.OrdinalIgnoreCase)&&known.TryGetValue(Path.GetFileName(path),out release)&&new FileInfo(path).Length<=release.Length)TrackFile(path);else preserved.Add(path);});TrackDirectories(partials,path=>path.Equals(partials,StringComparison.OrdinalIgnoreCase));}
     // Quarantine is preserved whole and is never walked.
     string quarantine=_store.TransactionFile(journal.TransactionId,"quarantine");if(Directory.Exists(quarantine))preserved.Add(quarantine);}}
     // Version folders with no matching journal are preserved.
     string versions=_store.VersionsRoot;if(Directory.Exists(versions))foreach(string version in Directory.EnumerateFileSystemEntries(versions))if(!journals.Any(j=>Path.GetFileName(version).Equals(j.TransactionId,StringComparison.OrdinalIgnoreCase)))preserved.Add(version);
     if(kind==MaintenanceKind.Uninstall)
     {if(active is not null)TrackFile(SafePaths.Resolve(_store.Root,"current.json"));
      // The shared save folder is always listed as a save directory, but its files become
      // candidates only under LocalAndShared.
      if(Directory.Exists(_sharedSaves)){saveDirs.Add(_sharedSaves);if(saves==SaveRemovalPolicy.LocalAndShared)Walk(_sharedSaves,TrackFile);else preserved.Add(_sharedSaves);}
      // A cache file is removable only as xy/<hash>.raw, where xy are the hash's first two
      // characters and the content re-hashes to that name. Only the cache root and two-character
      // lowercase hex folders may be emptied.
      if(Directory.Exists(_store.CacheRoot)){Walk(_store.CacheRoot,path=>{string name=Path.GetFileNameWithoutExtension(path);if(Path.GetExtension(path)==".raw"&&ManifestValidator.IsHash(name)&&Path.GetRelativePath(_store.CacheRoot,path).Replace(Path.DirectorySeparatorChar,'/')==name[..2]+"/"+name+".raw"&&CacheContentMatches(path,name))TrackFile(path);else preserved.Add(path);});TrackDirectories(_store.CacheRoot,path=>{string relative=Path.GetRelativePath(_store.CacheRoot,path);return relative=="."||relative.Length==2&&relative.All(c=>c is>='a'and<='f'or>='0'and<='9');});}}
     string retentionSnapshot=RetainedSaveState.Snapshot(_store);
     // The fingerprint covers the active record, the ordered journals and the retained save
     // snapshot. File lists are compared separately in Execute.
     string fingerprint=BlockStore.Hash(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{active,journals,retained=retentionSnapshot})));
     return new InstallationMaintenancePlan(this,_store.Root,kind,saves,candidates.Values,directories,preserved,keepVersions,saveDirs,fingerprint,retention,targetVersionId);
     // TryAdd keeps the first identity recorded when the same path is tracked twice.
     void TrackFile(string path){var id=WindowsPathLease.ReadFileIdentity(path);candidates.TryAdd(path,new InstallationMaintenancePlan.Candidate(path,id));}
     // Owned directories are the tree itself plus every ancestor of a manifest file below the
     // tree.
     void TrackExtracted(string tree,ReleaseManifest manifest,SaveRemovalPolicy policy)
     {var owned=manifest.Files.Select(f=>f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);var ownedDirectories=new HashSet<string>(StringComparer.OrdinalIgnoreCase){tree};foreach(var release in manifest.Files)for(var directory=Path.GetDirectoryName(SafePaths.Resolve(tree,release.Path));directory!=null&&!directory.Equals(tree,StringComparison.OrdinalIgnoreCase);directory=Path.GetDirectoryName(directory))ownedDirectories.Add(directory);
      // Four fixed relative save locations are checked in each extracted tree, and those that
      // exist are listed as save directories.
      string[] localSaveRoots=new[]{"Saved","SaveGames","TheParasites/Saved","TheParasites/SaveGames"}.Select(relative=>SafePaths.Resolve(tree,relative)).ToArray();foreach(var root in localSaveRoots.Where(Directory.Exists))saveDirs.Add(root);
      // Files under a save root are candidates only when saves are being deleted. Any other file
      // is a candidate only if its relative path, with forward slashes, appears in the manifest.
      Walk(tree,path=>{if(localSaveRoots.Any(root=>path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))?policy!=SaveRemovalPolicy.Preserve:owned.Contains(Path.GetRelativePath(tree,path).Replace(Path.DirectorySeparatorChar,'/')))TrackFile(path);else preserved.Add(path);});
      // Under Preserve, no save root or folder beneath it may be emptied.
      if(policy==SaveRemovalPolicy.Preserve)directories.RemoveWhere(path=>localSaveRoots.Any(root=>path.Equals(root,StringComparison.OrdinalIgnoreCase)||path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)));
      // A random artifact inside an inherited save subtree must not widen ownership to that whole subtree.
      TrackDirectories(tree,path=>ownedDirectories.Contains(path)||policy!=SaveRemovalPolicy.Preserve&&localSaveRoots.Any(root=>path.Equals(root,StringComparison.OrdinalIgnoreCase)||path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)));}
     // Directories inside the tree that fail the ownership test move to preserved. The snapshot
     // via ToArray allows removing from the set during the loop.
     void TrackDirectories(string tree,Func<string,bool> owned){foreach(var dir in directories.Where(p=>p.Equals(tree,StringComparison.OrdinalIgnoreCase)||p.StartsWith(tree+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)).ToArray())if(!owned(dir)){directories.Remove(dir);preserved.Add(dir);}}
     // Nesting deeper than 64 levels aborts planning. Every walked directory is first added as
     // possibly removable, and TrackDirectories later narrows that.
     void Walk(string directory,Action<string> onFile,int depth=0){if(depth>64)throw new InvalidDataException("Maintenance directory depth limit.");
        using var lease=WindowsPathLease.Directory(directory);directories.Add(directory);
        // Entries are sorted so candidates are added in the same order on every run, which keeps
        // the preview and the rebuilt plan comparable. Reparse points are rejected before
        // descending or handling a file.
        foreach(string entry in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.OrdinalIgnoreCase)){if(++visitedEntries>500_000)throw new InvalidDataException("Maintenance entry limit.");SafePaths.RejectReparsePoints(entry);if(Directory.Exists(entry))Walk(entry,onFile,depth+1);else onFile(entry);}}}
    // Verify a reusable seed immediately before planning; corrupt cache material remains preserved.
    private static bool CacheContentMatches(string path,string hash){using var stream=WindowsPathLease.OpenReadable(path);long length=stream.Length;return length>0&&length<=ManifestValidator.MaxBlockBytes&&Convert.ToHexStringLower(SHA256.HashData(stream))==hash;}
    /// <summary>
    /// The transaction's signed manifest (24 MiB limit) must verify against the trusted keys and
    /// carry the fingerprint its journal records.
    /// </summary>
    private VerifiedRelease LoadRelease(InstallJournal journal)
    {var verified=VerifiedRelease.Verify(StateFiles.ReadBytes(_store.TransactionFile(journal.TransactionId,"manifest.signed.json"),VerifiedRelease.MaxEnvelope),_trust);if(verified.Fingerprint!=journal.Fingerprint)throw new InvalidDataException("Journal/release mismatch.");return verified;}
    /// <summary>
    /// Folders that are not directories, not N-format GUIDs or lack journal.json are preserved
    /// instead of read. More than 10,000 entries or 1,000 journals abort. Sorting by id keeps the
    /// fingerprint stable.
    /// </summary>
    private InstallJournal[] ReadJournals(HashSet<string> preserved)
    {string root=SafePaths.Resolve(_store.Root,"transactions");if(!Directory.Exists(root))return Array.Empty<InstallJournal>();using var _=WindowsPathLease.Directory(root);
     var list=new List<InstallJournal>();int visited=0;foreach(string directory in Directory.EnumerateFileSystemEntries(root)){if(++visited>10_000)throw new InvalidDataException("Transaction directory entry limit.");SafePaths.RejectReparsePoints(directory);string id=Path.GetFileName(directory);
      if(!Directory.Exists(directory)||!Guid.TryParseExact(id,"N",out var _)||!File.Exists(Path.Combine(directory,"journal.json"))){preserved.Add(directory);continue;}
      list.Add(_store.ReadJournal(id));if(list.Count>1000)throw new InvalidDataException("Transaction count limit.");}
     return list.OrderBy(j=>j.TransactionId,StringComparer.Ordinal).ToArray();}
}
