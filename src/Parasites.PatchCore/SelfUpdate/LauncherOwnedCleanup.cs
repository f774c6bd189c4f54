/*
 * Builds an inventory of launcher-owned files and folders under an install root and a profile
 * folder, then deletes each file only if it is still the one inventoried. Uninstall first proves
 * ownership through a marker file. It then collects files from signed package manifests, fixed
 * name lists and strictly named GUID or hash entries. AddFile records each existing file's
 * identity and every folder between it and its base. Execute runs after collection: it checks
 * every identity, deletes the files, then tries emptied folders deepest first. With checkOnly the
 * same inventory is built and counted but nothing is deleted.
 */
using System.Text.Json;
using Parasites.PatchCore.Installation;
namespace Parasites.PatchCore.SelfUpdate;
/// <summary>Launcher-owned uninstall intentionally excludes mailbox, signed editions, news, avatars, and launcher logs.</summary>
public sealed class LauncherOwnedCleanup
{
    /// <summary>
    /// Keyed by full path, so adding the same file twice keeps one entry, and the identity stored
    /// here is compared again before deletion.
    /// </summary>
    private readonly Dictionary<string, WindowsPathLease.FileIdentity> files=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folders to try removing after the files, filled by AddFile's parent walk and by explicit
    /// adds.
    /// </summary>
    private readonly HashSet<string> directories=new(StringComparer.OrdinalIgnoreCase);
    public int FileCount=>files.Count;
    public void AddFile(string root,string relative){
        // A missing file is skipped without error, so it is neither counted nor deleted.
        string path=SafePaths.Resolve(root,relative); if(!File.Exists(path))return;
        SafePaths.RejectReparsePoints(path); files[path]=WindowsPathLease.ReadFileIdentity(path);
        string boundary=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // Walks upward from the file's folder, adding each ancestor and stopping after the base
        // itself; for root/app/x.dll it adds root/app, then root.
        for(string? parent=Path.GetDirectoryName(path);parent is not null;parent=Path.GetDirectoryName(parent)){directories.Add(parent);if(parent.Equals(boundary,StringComparison.OrdinalIgnoreCase))break;}
    }
    public bool AddPackage(string folder,IReadOnlyDictionary<string,byte[]> trust){
        if(!Directory.Exists(folder))return false; using var _=WindowsPathLease.Directory(folder,false); directories.Add(Path.GetFullPath(folder));
        // Without a signed manifest, the fixed app/ file list is used and false is returned, so
        // true means a verified manifest named the files.
        string manifestPath=SafePaths.Resolve(folder,"launcher-manifest.signed.json"); if(!File.Exists(manifestPath)){foreach(string path in new[]{"THE_PARASITES_Launcher.exe","THE_PARASITES_Launcher.dll","THE_PARASITES_Launcher.deps.json","THE_PARASITES_Launcher.runtimeconfig.json","Parasites.Accounts.dll","Parasites.Domain.dll","Parasites.PatchCore.dll","FastCdc.Net.dll"})AddFile(folder,"app/"+path);return false;}
        // A manifest over 3 MiB is refused before any of it is read.
        using var file=WindowsPathLease.OpenReadable(manifestPath,false,true); if(file.Length>LauncherUpdateFormat.MaxEnvelope)throw new InvalidDataException("Unexpected launcher manifest size.");
        byte[] envelope=new byte[checked((int)file.Length)]; file.ReadExactly(envelope);
        // Verification against the trust keys comes before any listed file is added, and the
        // manifest itself is added last.
        var manifest=LauncherUpdateFormat.Verify(envelope,trust); foreach(LauncherUpdateFile item in manifest.Files)AddFile(folder,item.Path); AddFile(folder,"launcher-manifest.signed.json");
        return true;
    }
    public void Execute(){
        // Every identity is checked before anything is deleted, so one changed file aborts the
        // whole cleanup with nothing removed.
        foreach(KeyValuePair<string,WindowsPathLease.FileIdentity> item in files)if(WindowsPathLease.ReadFileIdentity(item.Key)!=item.Value)throw new IOException("Cleanup inventory changed.");
        foreach(KeyValuePair<string,WindowsPathLease.FileIdentity> item in files)WindowsPathLease.DeleteFileIfUnchanged(item.Key,item.Value,true);
        // A child path is always longer than its parent, so longest-first ordering tries children
        // before the folders that contain them.
        foreach(string directory in directories.OrderByDescending(p=>p.Length)) if(Directory.Exists(directory))WindowsPathLease.TryDeleteEmptyDirectory(directory);
    }
    public static int Uninstall(string root,string profile,IReadOnlyDictionary<string,byte[]> trust,bool removeSettings,bool checkOnly=false){
        SafePaths.RequireSeparateTrees(root,profile); LauncherOwnedCleanup cleanup=new();
        // The marker must be at most 4096 bytes and hold a line that, trimmed, equals
        // Product=the-parasites-launcher; otherwise this throws before anything is inventoried.
        using var rootLease=WindowsPathLease.Directory(root,false); using(var marker=WindowsPathLease.OpenReadable(SafePaths.Resolve(root,".parasites-launcher-setup.ini"),false,true))
        { if(marker.Length>4096)throw new InvalidDataException("Invalid launcher ownership marker."); using var reader=new StreamReader(marker); if(!reader.ReadToEnd().Split('\n').Any(line=>line.Trim()=="Product=the-parasites-launcher"))throw new InvalidDataException("Not a launcher installation."); }
        // Only slot folders named by a 32-digit GUID without hyphens (format N) are read as
        // packages.
        string slotRoot=SafePaths.Resolve(root,"slots"); if(Directory.Exists(slotRoot)){using var slots=WindowsPathLease.Directory(slotRoot,false);cleanup.directories.Add(slotRoot);foreach(string folder in Directory.EnumerateDirectories(slotRoot))if(Guid.TryParseExact(Path.GetFileName(folder),"N",out _))cleanup.AddPackage(folder,trust);} 
        foreach(string name in new[]{"launcher-state.json",".parasites-launcher-root.json","launcher-operation.lock","launcher-update-result.json",".eula-acceptance.json"})cleanup.AddFile(root,name);
        // Strips the 7-character health- prefix and the 5-character .json suffix, so health-<32
        // hex digits>.json is added and health-old.json is skipped.
        foreach(string health in Directory.EnumerateFiles(root,"health-*.json")){string token=Path.GetFileName(health);if(!Guid.TryParseExact(token.Substring(7,token.Length-5-7),"N",out _)){continue;}cleanup.AddFile(root,Path.GetFileName(health));}
        if(Directory.Exists(profile)){
            // Update cache folders count only when the folder name is a hash.
            using var profileLease=WindowsPathLease.Directory(profile,false); cleanup.directories.Add(profile); string updates=SafePaths.Resolve(profile,"launcher-updates"); if(Directory.Exists(updates)){using var cache=WindowsPathLease.Directory(updates,false);cleanup.directories.Add(updates);foreach(string child in Directory.EnumerateDirectories(updates))if(ManifestValidator.IsHash(Path.GetFileName(child)))cleanup.AddPackage(child,trust);} 
            foreach(string name in new[]{"catalog.signed.json","diagnostics/update-results.json","diagnostics/update-results.json.lock","diagnostics/launcher-actions.json","diagnostics/launcher-actions.json.lock","diagnostics/last-failure.json","diagnostics/last-failure.json.lock"})cleanup.AddFile(profile,name);
            // Only exact hash-named delivery artifacts inside the closed cache root are cache entries.
            string delivery=SafePaths.Resolve(profile,"delivery-cache"); if(Directory.Exists(delivery)){using var cache=WindowsPathLease.Directory(delivery,false);foreach(string file in Directory.EnumerateFiles(delivery,"*.delivery.signed.json")){string n=Path.GetFileName(file);if(ManifestValidator.IsHash(n[..^".delivery.signed.json".Length]))cleanup.AddFile(delivery,Path.GetFileName(file));}} 
            if(removeSettings)
            {
                cleanup.AddFile(profile,"legal/current-document.dpapi");
                foreach(string name in new[]{"settings.json","account-session.dpapi","account-session.dpapi.lock"})cleanup.AddFile(profile,name);
                foreach(string relativeDirectory in new[]{"legal/receipts","legal/documents","legal/server"})
                {
                    string folder=SafePaths.Resolve(profile,relativeDirectory);
                    if(!Directory.Exists(folder))continue;
                    using var directoryLease=WindowsPathLease.Directory(folder,false);
                    foreach(string file in Directory.EnumerateFiles(folder))
                    {
                        string stem=Path.GetFileNameWithoutExtension(file);
                        var parts=stem.Split('-');
                        // A stem of one hash, or of two hashes joined by a hyphen, marks a
                        // document; files with any other name are left alone.
                        bool hashedDocument=parts.Length is 1 or 2&&parts.All(ManifestValidator.IsHash);
                        // In legal/receipts, a single-hash stem with the .invalid extension is
                        // also accepted.
                        bool invalidReceipt=relativeDirectory=="legal/receipts"&&parts.Length==1&&Path.GetExtension(file)==".invalid";
                        string extension=Path.GetExtension(file);
                        if(hashedDocument&&(extension is ".json"||extension is ".txt"||invalidReceipt))cleanup.AddFile(profile,relativeDirectory+"/"+Path.GetFileName(file));
                    }
                }
            }
        }
        // The install root itself is kept even when emptied, while the profile folder stays a
        // removal candidate.
        cleanup.directories.Remove(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar));
        if(!checkOnly)cleanup.Execute();
        // Returns the number of distinct existing files inventoried, whether or not they were
        // deleted.
        return cleanup.FileCount;
    }
}
