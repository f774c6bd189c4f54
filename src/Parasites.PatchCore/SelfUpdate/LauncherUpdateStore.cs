/*
 * Keeps versioned launcher slots under one root folder. Each signed package is copied into its own
 * GUID-named slot, with per-file length and SHA-256 checks, and a JSON state file records the
 * active, rollback and failed slots and the highest accepted sequence. Public operations take the
 * lock file, recover any pending activation, and re-verify a slot while holding its files open.
 * Activation journals a pending record before starting the child and passes it a token and health
 * path through environment variables. It then polls for a matching receipt; exit, timeout or an
 * exception restore the previous state.
 */
using System.Diagnostics;
using Parasites.PatchCore.Installation;
using System.Security.Cryptography;
using System.Text.Json;
using Parasites.PatchCore.Distribution;

namespace Parasites.PatchCore.SelfUpdate;
public sealed partial class LauncherUpdateStore
{
 /// <summary>
 /// trust holds copies of the caller's key arrays, so later changes to those arrays do not affect
 /// verification. startProcess is used for every launch; the default wraps Process.Start and throws
 /// IOException when it returns null.
 /// </summary>
 private readonly Dictionary<string,byte[]> trust; private readonly Func<ProcessStartInfo,ILauncherUpdateProcess> startProcess;public string Root{get;}
 /// <summary>
 /// The root is normalized to a full path before any check, and between 1 and 8 trusted keys are
 /// required.
 /// </summary>
 public LauncherUpdateStore(string root,IReadOnlyDictionary<string,byte[]> trustedKeys,Func<ProcessStartInfo,ILauncherUpdateProcess>? processFactory=null)
 {Root=Path.GetFullPath(root);SafePaths.RejectReparsePoints(Root);if(trustedKeys.Count<1||trustedKeys.Count>8)throw new CryptographicException("Trusted launcher keys are required.");trust=trustedKeys.ToDictionary(p=>p.Key,p=>p.Value.ToArray());startProcess=processFactory??(info=>new StartedProcess(Process.Start(info)??throw new IOException("Launcher did not start.")));
  // An existing marker must carry schema 1 and the expected product. Without a marker, a root that
  // already has a state file or slots folder is refused rather than adopted; otherwise the marker
  // is written, so later constructions take the first branch.
  using var lease=WindowsPathLease.Directory(Root,true);var marker=PathFor(".parasites-launcher-root.json");if(File.Exists(marker)){var installed=ReadJson<Marker>(marker);if(installed.Schema!=1||installed.Product!="the-parasites-launcher")throw new InvalidDataException("Wrong launcher installation root.");}else{if(File.Exists(PathFor("launcher-state.json"))||Directory.Exists(PathFor("slots")))throw new InvalidDataException("Unmarked launcher state cannot be adopted.");WriteJson(marker,new Marker(1,"the-parasites-launcher"));}}
 private sealed record Marker(int Schema,string Product);

 /// <summary>
 /// Both properties re-read the state file on every access, without taking the operation lock.
 /// </summary>
 public LauncherSlot? Active=>ReadState().Active;public long HighestSequence=>ReadState().HighestSequence;

 /// <summary>
 /// Only 32-hex-digit "N" GUIDs are accepted, so slot paths are always a single folder directly
 /// under slots.
 /// </summary>
 public string SlotDirectory(string id){if(!Guid.TryParseExact(id,"N",out _))throw new InvalidDataException("Invalid launcher slot ID.");return PathFor("slots/"+id);}

 /// <summary>
 /// The package folder must pass SafePaths.RequireSeparateTrees against the root before staging.
 /// </summary>
 public async Task<LauncherSlot> StageAsync(string signedPackage,CancellationToken ct=default)
 {signedPackage=Path.GetFullPath(signedPackage);SafePaths.RequireSeparateTrees(Root,signedPackage);return await StageCoreAsync(signedPackage,false,ct);}
 /// <summary>
 /// The bundled manifest is read from the root itself, outside the lock, and read again inside
 /// StageCoreAsync. A sequence not above HighestSequence returns null, so with HighestSequence 7 a
 /// bundled manifest at 7 is skipped, even when it is the failed package that RequireAllowedAttempt
 /// would let through.
 /// </summary>
 public async Task<LauncherSlot?> StageBundledAsync(CancellationToken ct=default)
 {var envelope=ReadBounded(PathFor("launcher-manifest.signed.json"),LauncherUpdateFormat.MaxEnvelope);var manifest=LauncherUpdateFormat.Verify(envelope,trust);if(manifest.Sequence<=HighestSequence)return null;return await StageCoreAsync(Root,true,ct);}

 /// <summary>
 /// Recovery runs first, so a stale pending activation is rolled back before the sequence check.
 /// The fingerprint passed to RequireAllowedAttempt is the hash of the signed envelope bytes.
 /// </summary>
 private async Task<LauncherSlot> StageCoreAsync(string signedPackage,bool bundled,CancellationToken ct)
 {using(AcquireLock()){RecoverInterruptedCore();using var package=WindowsPathLease.Directory(signedPackage,false);var envelope=ReadBounded(SafePaths.Resolve(signedPackage,"launcher-manifest.signed.json"),LauncherUpdateFormat.MaxEnvelope);var manifest=LauncherUpdateFormat.Verify(envelope,trust);RequireAllowedAttempt(ReadState(),manifest.Sequence,BlockStore.Hash(envelope));
   // The root of a bundled update also holds state, marker and slot folders, so instead of an
   // exact file set it may hold only app/ paths and no runtime directory.
   if(!bundled)RequireExactFileSet(signedPackage,manifest);
   else if(manifest.RuntimeDirectory!=null || manifest.Files.Any(file=>!file.Path.StartsWith("app/",StringComparison.Ordinal)))throw new InvalidDataException("Bundled update must contain only the launcher application.");
   // Each staging gets a fresh GUID, so staging the same package twice yields two slots with the
   // same fingerprint.
   var id=Guid.NewGuid().ToString("N");var slot=new LauncherSlot(id,BlockStore.Hash(envelope),manifest.Version,manifest.Sequence);var destination=SlotDirectory(id);
  // Writing the manifest before any copy means a slot left behind by a failed copy still carries
  // its signed manifest.
  using var directory=WindowsPathLease.Directory(destination,true);ReleaseRepository.WriteAtomic(SafePaths.Resolve(destination,"launcher-manifest.signed.json"),envelope);
   // Each file is checked against its declared length before copying, then copied in 128 KiB
   // chunks while hashing. A 300000-byte file reads 131072, 131072 and 37856 bytes before a 0 read
   // ends the loop. If the running total passes the declared length, the source grew and copying
   // stops. The total and the lowercase hex SHA-256 must both match the manifest, and Flush(true)
   // forces the data to disk.
   foreach(var file in manifest.Files){ct.ThrowIfCancellationRequested();var output=SafePaths.Resolve(destination,file.Path);using var parent=WindowsPathLease.Parent(output,true);await using var input=WindowsPathLease.OpenReadable(SafePaths.Resolve(signedPackage,file.Path),immutable:true);if(input.Length!=file.Length)throw new InvalidDataException("Launcher package file length mismatch.");await using var copy=WindowsPathLease.OpenWritable(output,true,true);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[128*1024];long copied=0;while(true){var count=await input.ReadAsync(buffer,ct);if(count==0)break;copied=checked(copied+count);if(copied>file.Length)throw new InvalidDataException("Launcher package grew while copying.");hash.AppendData(buffer.AsSpan(0,count));await copy.WriteAsync(buffer.AsMemory(0,count),ct);}if(copied!=file.Length || Convert.ToHexStringLower(hash.GetHashAndReset())!=file.Sha256)throw new InvalidDataException("Launcher package SHA-256 mismatch.");copy.Flush(true);}
   ReleaseRepository.WriteAtomic(SafePaths.Resolve(destination,"launcher-manifest.signed.json"),envelope);
   // The finished slot is verified from its own folder; the returned leases and streams are
   // released as soon as this method returns.
   using var verified=await VerifySlotAsync(slot,ct);return slot;}}
 /// <summary>
 /// healthTimeout must lie between 50 ms and 2 minutes inclusive.
 /// </summary>
 public async Task<LauncherActivationResult> ActivateAsync(string slotId,TimeSpan healthTimeout,CancellationToken ct=default)
 {if(healthTimeout<TimeSpan.FromMilliseconds(50)||healthTimeout>TimeSpan.FromMinutes(2))throw new ArgumentOutOfRangeException(nameof(healthTimeout));using var operation=AcquireLock();RecoverInterruptedCore();RequireLauncherClosed();var state=ReadState();var target=ReadSlot(slotId);
  // The sequence rule is checked again here with the slot's own fingerprint. State is written with
  // Active set to the target and HighestSequence raised before the child starts, so a crash from
  // then on is undone by RecoverInterruptedCore. The 32 random bytes give a 64-character hex
  // token. The child's pid and start time are recorded in the pending record once it is running.
  RequireAllowedAttempt(state,target.Sequence,target.Fingerprint);using var verified=await VerifySlotAsync(target,ct);var token=Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));var pending=new Pending(target,state.Active!,state.Rollback,token,AttemptStartedUtcTicks:DateTime.UtcNow.Ticks);var activeState=new UpdateState(1,target.Sequence,target,state.Active,pending);WriteState(activeState);ILauncherUpdateProcess? child=null;try{var info=StartInfo(target,verified.Manifest);info.Environment["PARASITES_UPDATE_HEALTH_PATH"]=HealthPath(pending.Token);info.Environment["PARASITES_UPDATE_HEALTH_TOKEN"]=pending.Token;child=startProcess(info);pending=pending with{ChildPid=child.Id,ChildStartTimeUtcTicks=child.StartTimeUtcTicks};activeState=activeState with{Pending=pending};var timer=Stopwatch.StartNew();
  // The state carrying the child's pid and start time is persisted before polling. The loop checks
  // every 50 ms, and exit is tested before the receipt, so a child that wrote a receipt and then
  // exited still counts as failed. Success clears both Pending and FailedTarget; failure results
  // report the previous active slot.
  await WritePidStateAfterReadersCloseAsync(activeState,healthTimeout,ct);while(true)
  {ct.ThrowIfCancellationRequested();if(child.HasExited){RestorePrevious(activeState);return new LauncherActivationResult(false,"launcher-exited-before-health",state.Active,child.Id);}if(HasHealthyReceipt(pending.Token,child.Id)){WriteState(activeState with{Pending=null,FailedTarget=null});DeleteHealth(pending.Token);return new LauncherActivationResult(true,"healthy",target,child.Id);}if(timer.Elapsed>=healthTimeout){child.Terminate();RestorePrevious(activeState);return new LauncherActivationResult(false,"launcher-health-timeout",state.Active,child.Id);}await Task.Delay(50,ct);}}
  catch{try{if(child is not null && !child.HasExited)child.Terminate();}finally{RestorePrevious(activeState);}throw;}finally{child?.Dispose();}
 }
 /// <summary>
 /// Public entry point for the same recovery the other operations run under the lock.
 /// </summary>
 public void RecoverInterrupted(){using(AcquireLock())RecoverInterruptedCore();}

 /// <summary>
 /// Nothing is pruned while an activation is pending or before any slot has been activated.
 /// </summary>
 public void PruneOldSlots()
 {using var operation=AcquireLock();var state=ReadState();if(state.Pending!=null||state.Active==null)return;var slots=PathFor("slots");using var root=WindowsPathLease.Directory(slots,false);
  // Non-GUID folders, the active slot and the rollback slot are kept, as is any slot with a
  // running launcher. The failed target has no such protection.
  foreach(var directory in Directory.EnumerateDirectories(slots))
  {var id=Path.GetFileName(directory);if(!Guid.TryParseExact(id,"N",out _)||id==state.Active.Id||id==state.Rollback?.Id)continue;var running=false;foreach(var process in SlotProcesses(id))using(process)running|=!process.HasExited;if(running)continue;
    // Deletion goes through LauncherOwnedCleanup, which is given the trusted keys along with the
    // slot folder.
    var cleanup=new LauncherOwnedCleanup();cleanup.AddPackage(directory,trust);cleanup.Execute();}
 }
 /// <summary>
 /// Rollback moves Rollback into Active and clears Rollback, so only one step back is possible.
 /// HighestSequence stays raised and FailedTarget is untouched, so ActivateAsync rejects the newer
 /// slot afterwards unless it is the recorded failed target.
 /// </summary>
 public async Task<LauncherSlot> RollbackAsync(CancellationToken ct=default)
 {using var operation=AcquireLock();RecoverInterruptedCore();RequireLauncherClosed();var state=ReadState();if(state.Rollback is null)throw new InvalidOperationException("No previous launcher is available.");
  using var verified=await VerifySlotAsync(state.Rollback,ct);WriteState(state with{Active=state.Rollback,Rollback=null});return state.Rollback;}
 /// <summary>
 /// Starts the verified active slot without health variables and returns its pid. The process
 /// handle and the verification leases are released on return, while the launcher itself keeps
 /// running.
 /// </summary>
 public async Task<int> LaunchCurrentAsync(CancellationToken ct=default)
 {using var operation=AcquireLock();RecoverInterruptedCore();RequireLauncherClosed();var active=ReadState().Active??throw new InvalidOperationException("No healthy launcher has been activated.");using var verified=await VerifySlotAsync(active,ct);using var process=startProcess(StartInfo(active,verified.Manifest));return process.Id;}

 /// <summary>
 /// The entry point is resolved inside the slot folder, and the working directory is the
 /// executable's own folder.
 /// </summary>
 private ProcessStartInfo StartInfo(LauncherSlot slot,LauncherUpdateManifest manifest)
 {var root=SlotDirectory(slot.Id);var exe=SafePaths.Resolve(root,manifest.EntryPoint);var info=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(exe)!};
  // Inherited health variables are removed so a plain launch can never report to a token;
  // ActivateAsync sets fresh ones on the returned info.
  info.Environment.Remove("PARASITES_UPDATE_HEALTH_PATH");info.Environment.Remove("PARASITES_UPDATE_HEALTH_TOKEN");
  // With a bundled runtime, both DOTNET_ROOT variables point at it and multilevel lookup is
  // disabled, so the host does not search global install locations.
  if(manifest.RuntimeDirectory!=null){var runtime=SafePaths.Resolve(root,manifest.RuntimeDirectory);info.Environment["DOTNET_ROOT"]=runtime;info.Environment["DOTNET_ROOT_X64"]=runtime;info.Environment["DOTNET_MULTILEVEL_LOOKUP"]="0";}
  return info;
 }
 /// <summary>
 /// Rebuilds a slot record from the manifest on disk; the files themselves are not checked here.
 /// </summary>
 private LauncherSlot ReadSlot(string id){var envelope=ReadBounded(SafePaths.Resolve(SlotDirectory(id),"launcher-manifest.signed.json"),LauncherUpdateFormat.MaxEnvelope);var manifest=LauncherUpdateFormat.Verify(envelope,trust);return new(id,BlockStore.Hash(envelope),manifest.Version,manifest.Sequence);}
 /// <summary>
 /// The returned VerifiedSlot keeps the slot folder, each parent folder and every file open until
 /// disposed, so callers hold it across process start.
 /// </summary>
 private async Task<VerifiedSlot> VerifySlotAsync(LauncherSlot slot,CancellationToken ct)
 {
  // ValidateSlot rejects a malformed record before any path is built from its ID.
  ValidateSlot(slot);string directory=SlotDirectory(slot.Id);var result=new VerifiedSlot();try
  {result.Leases.Add(WindowsPathLease.Directory(directory,false));
   // Comparing the envelope hash with the recorded fingerprint catches a replaced manifest, even
   // one that is validly signed.
   var envelope=ReadBounded(SafePaths.Resolve(directory,"launcher-manifest.signed.json"),LauncherUpdateFormat.MaxEnvelope);if(BlockStore.Hash(envelope)!=slot.Fingerprint)throw new CryptographicException("Launcher slot manifest changed.");
   var manifest=LauncherUpdateFormat.Verify(envelope,trust);if(manifest.Sequence!=slot.Sequence || manifest.Version!=slot.Version)throw new InvalidDataException("Launcher slot metadata mismatch.");RequireExactFileSet(directory,manifest);result.Manifest=manifest;var leasedParents=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // One parent lease is taken per distinct folder (case-insensitive). If the length does not
   // match, the hash is never computed.
   foreach(var file in manifest.Files){var output=SafePaths.Resolve(directory,file.Path);if(leasedParents.Add(Path.GetDirectoryName(output)!))result.Leases.Add(WindowsPathLease.Parent(output,false));var stream=WindowsPathLease.OpenReadable(output,immutable:true);result.Files.Add(stream);if(stream.Length!=file.Length || Convert.ToHexStringLower(await SHA256.HashDataAsync(stream,ct))!=file.Sha256)throw new InvalidDataException($"Installed launcher file is corrupt: {file.Path}");}
   return result;}catch{result.Dispose();throw;}
 }
 /// <summary>
 /// Paths are compared case-insensitively with forward slashes. Two files whose paths differ only
 /// in case, or more than 4097 files, throw before the set comparison.
 /// </summary>
 private static void RequireExactFileSet(string folder,LauncherUpdateManifest manifest)
 {var expected=manifest.Files.Select(file=>file.Path).Append("launcher-manifest.signed.json").ToHashSet(StringComparer.OrdinalIgnoreCase);var actual=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var file in SafePaths.EnumerateFiles(folder))if(!actual.Add(Path.GetRelativePath(folder,file).Replace('\\','/')) || actual.Count>4097)throw new InvalidDataException("Unexpected launcher package files.");if(!actual.SetEquals(expected))throw new InvalidDataException("Unlisted or missing launcher package files.");}
 /// <summary>
 /// Only a pending activation triggers recovery; it kills the interrupted child, then restores and
 /// marks the target as failed.
 /// </summary>
 private void RecoverInterruptedCore(){var state=ReadState();if(state.Pending is {} pending){TerminateInterruptedChild(pending);RestorePrevious(state);}}
 /// <summary>
 /// A process is killed only if its start time matches the journal, so a reused pid is left alone.
 /// A matching process whose main module is not the slot's executable throws instead of being
 /// killed.
 /// </summary>
 private void TerminateInterruptedChild(Pending pending)
 {if(pending.ChildPid is int pid && pending.ChildStartTimeUtcTicks is long started){Process process;try{process=Process.GetProcessById(pid);}catch(ArgumentException){return;}using(process)if(!process.HasExited && process.StartTime.ToUniversalTime().Ticks==started){string expected=SafePaths.Resolve(SlotDirectory(pending.Target.Id),"app/THE_PARASITES_Launcher.exe");if(!string.Equals(process.MainModule?.FileName,expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Interrupted child identity no longer matches its launcher slot.");process.Kill(true);if(!process.WaitForExit(10_000))throw new IOException("Interrupted launcher did not terminate.");}return;}
  // Without a journaled pid, the crash came between the state write and the pid write. Any
  // launcher from the target slot started at or after the attempt began is killed.
  foreach(var process in SlotProcesses(pending.Target.Id)) using(process)if(!process.HasExited && process.StartTime.ToUniversalTime().Ticks>=pending.AttemptStartedUtcTicks){process.Kill(true);if(!process.WaitForExit(10_000))throw new IOException("Unjournaled launcher did not terminate.");}
 }
 /// <summary>
 /// A launcher running from any slot blocks the operation.
 /// </summary>
 private void RequireLauncherClosed(){foreach(var process in SlotProcesses())using(process)if(!process.HasExited)throw new IOException("Close the running launcher before activation, rollback or starting another instance.");}
 /// <summary>
 /// Matches by process name, then requires the main module to be
 /// slots/&lt;guid&gt;/app/THE_PARASITES_Launcher.exe, limited to one slot when exactSlot is given.
 /// </summary>
 private IEnumerable<Process> SlotProcesses(string? exactSlot=null)
 {string? expected=exactSlot is null?null:SafePaths.Resolve(SlotDirectory(exactSlot),"app/THE_PARASITES_Launcher.exe");string prefix=PathFor("slots")+Path.DirectorySeparatorChar;
  // Processes whose main module cannot be read are treated as not belonging to any slot.
  foreach(var process in Process.GetProcessesByName("THE_PARASITES_Launcher"))
  {bool mine=false;try{var module=process.MainModule?.FileName;if(module is not null && module.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)){var segments=Path.GetRelativePath(prefix,module).Replace('\\','/').Split('/');mine=segments.Length==3 && Guid.TryParseExact(segments[0],"N",out _) && segments[1]=="app" && segments[2]=="THE_PARASITES_Launcher.exe" && (expected is null || module.Equals(expected,StringComparison.OrdinalIgnoreCase));}}catch(Exception ex) when(ex is InvalidOperationException or System.ComponentModel.Win32Exception) {}
   // Processes that do not match are disposed here; callers dispose the ones yielded.
   if(mine)yield return process; else process.Dispose();
  }
 }
 /// <summary>
 /// The target is recorded as FailedTarget while HighestSequence stays raised, which lets exactly
 /// that package be retried.
 /// </summary>
 private void RestorePrevious(UpdateState s){var p=s.Pending??throw new InvalidOperationException("Missing pending activation.");WriteState(s with{Active=p.Previous,Rollback=p.PreviousRollback,Pending=null,FailedTarget=p.Target});DeleteHealth(p.Token);}
 /// <summary>
 /// The token must pass IsHash; the file name uses only its first 32 characters, and
 /// HasHealthyReceipt checks the full token.
 /// </summary>
 private string HealthPath(string token){if(!ManifestValidator.IsHash(token))throw new InvalidDataException("Invalid health token.");return PathFor("health-"+token[..32]+".json");}
 /// <summary>
 /// An unreadable or malformed receipt counts as not yet healthy, so polling continues until
 /// timeout or exit.
 /// </summary>
 private bool HasHealthyReceipt(string token,int processId){var path=HealthPath(token);if(!File.Exists(path))return false;try{var r=ReadJson<LauncherHealthReceipt>(path);return r.Token==token && r.ProcessId==processId;}catch(Exception ex) when(ex is IOException or JsonException or InvalidDataException) {return false;}}
 private void DeleteHealth(string token){var path=HealthPath(token);if(File.Exists(path))WindowsPathLease.DeleteFile(path);}
 /// <summary>
 /// A missing file yields an empty state with schema 1 and sequence 0. No slot may exceed
 /// HighestSequence. A pending record must make its target the active slot and carry pid and start
 /// time together or not at all. A failed target must sit at HighestSequence, with nothing pending
 /// and a fingerprint different from the active one.
 /// </summary>
 private UpdateState ReadState()
 {var path=PathFor("launcher-state.json");var state=File.Exists(path)?ReadJson<UpdateState>(path):new UpdateState(1,0,null,null,null);if(state.Schema!=1 || state.HighestSequence<0)throw new InvalidDataException("Invalid launcher state.");foreach(var slot in new[]{state.Active,state.Rollback,state.FailedTarget,state.Pending?.Target,state.Pending?.Previous,state.Pending?.PreviousRollback}.Where(s=>s is not null)){ValidateSlot(slot!);if(slot!.Sequence>state.HighestSequence)throw new InvalidDataException("Invalid launcher sequence state.");}if(state.Pending is {} pending&&((!ManifestValidator.IsHash(pending.Token)||state.Active!=pending.Target||pending.AttemptStartedUtcTicks<=0 || pending.ChildPid<=0 || pending.ChildStartTimeUtcTicks<=0 || (pending.ChildPid is null)!=(pending.ChildStartTimeUtcTicks is null))))throw new InvalidDataException("Invalid pending activation.");if(state.FailedTarget is {} failed&&(failed.Sequence!=state.HighestSequence || state.Pending!=null || state.Active?.Fingerprint==failed.Fingerprint))throw new InvalidDataException("Invalid failed launcher state.");return state;}
 /// <summary>
 /// With HighestSequence 7 and failed fingerprint F, sequence 8 passes, sequence 7 with F passes,
 /// and sequence 7 with any other fingerprint or sequence 6 throws.
 /// </summary>
 private static void RequireAllowedAttempt(UpdateState state,long sequence,string fingerprint)
 {if(sequence>state.HighestSequence)return;if(sequence==state.HighestSequence && state.FailedTarget is {Sequence:var seq,Fingerprint:var failed} && seq==sequence && failed==fingerprint)return;throw new InvalidDataException("Launcher downgrade or repeated sequence rejected; only the identical failed package may be retried.");}
 /// <summary>
 /// Versions must be non-blank and at most 100 characters, and sequences start at 1.
 /// </summary>
 private static void ValidateSlot(LauncherSlot slot){if(!Guid.TryParseExact(slot.Id,"N",out _)||!ManifestValidator.IsHash(slot.Fingerprint)||slot.Sequence<1||string.IsNullOrWhiteSpace(slot.Version)||slot.Version.Length>100)throw new InvalidDataException("Invalid launcher slot.");}
 private void WriteState(UpdateState state)=>WriteJson(PathFor("launcher-state.json"),state);private string PathFor(string relative)=>SafePaths.Resolve(Root,relative);
 /// <summary>
 /// If opening the lock file throws, the root lease is released before rethrowing; otherwise both
 /// stay held until the returned object is disposed.
 /// </summary>
 private IDisposable AcquireLock(){var root=WindowsPathLease.Directory(Root,false);try{return new OperationLock(WindowsPathLease.OpenWritable(PathFor("launcher-operation.lock"),exclusive:false,synchronized:false),root);}catch{root.Dispose();throw;}}
 private sealed class OperationLock:IDisposable{private FileStream stream;private WindowsPathLease lease;public OperationLock(FileStream stream,WindowsPathLease lease){this.stream=stream;this.lease=lease;}public void Dispose(){stream.Dispose();lease.Dispose();}}
 /// <summary>
 /// Manifest is set only after all checks pass. Dispose closes the file streams before the folder
 /// leases.
 /// </summary>
 private sealed class VerifiedSlot:IDisposable{public LauncherUpdateManifest Manifest{get;set;}=null!;public List<FileStream> Files{get;}=[];public List<WindowsPathLease> Leases{get;}=[];public void Dispose(){foreach(var stream in Files)stream.Dispose();foreach(var lease in Leases)lease.Dispose();}}
 /// <summary>
 /// Empty files and files above the limit are rejected: manifests are capped at 3145728 bytes and
 /// JSON state at 131072.
 /// </summary>
 private static byte[] ReadBounded(string path,int maximum){using var stream=WindowsPathLease.OpenReadable(path,immutable:false);if(stream.Length<=0 || stream.Length>maximum)throw new InvalidDataException("Launcher state size limit.");var bytes=new byte[checked((int)stream.Length)];stream.ReadExactly(bytes);return bytes;}
 /// <summary>
 /// A JSON null deserializes to null and throws; every write goes through
 /// ReleaseRepository.WriteAtomic.
 /// </summary>
 private static T ReadJson<T>(string path){var bytes=ReadBounded(path,131072);ManifestJson.CheckJson(bytes,131072);return JsonSerializer.Deserialize<T>(bytes,ManifestJson.Options)??throw new InvalidDataException("Missing launcher state.");}private static void WriteJson<T>(string path,T value)=>ReleaseRepository.WriteAtomic(path,JsonSerializer.SerializeToUtf8Bytes(value,ManifestJson.Options));
 /// <summary>
 /// ChildPid and ChildStartTimeUtcTicks are null until the child starts. AttemptStartedUtcTicks
 /// defaults to 0, which ReadState rejects in a stored record.
 /// </summary>
 private sealed record Pending(LauncherSlot Target,LauncherSlot Previous,LauncherSlot? PreviousRollback,string Token,int? ChildPid=null,long? ChildStartTimeUtcTicks=null,long AttemptStartedUtcTicks=0);
 /// <summary>
 /// FailedTarget defaults to null, so a constructor call without it records no failed slot.
 /// </summary>
 private sealed record UpdateState(int Schema,long HighestSequence,LauncherSlot? Active,LauncherSlot? Rollback,Pending? Pending,LauncherSlot? FailedTarget=null);
 /// <summary>
 /// The start time is captured at construction for pid-reuse checks. Terminate does nothing once
 /// exited, otherwise kills the process tree and waits up to 10 seconds.
 /// </summary>
 private sealed class StartedProcess:ILauncherUpdateProcess{private Process process;public StartedProcess(Process process){this.process=process;StartTimeUtcTicks=process.StartTime.ToUniversalTime().Ticks;}public int Id=>process.Id;public long StartTimeUtcTicks{get;}public bool HasExited=>process.HasExited;public void Terminate(){if(process.HasExited)return;process.Kill(true);if(!process.WaitForExit(10_000))throw new IOException("Failed launcher did not terminate.");}public void Dispose()=>process.Dispose();}
}
