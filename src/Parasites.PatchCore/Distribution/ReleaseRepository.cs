/*
 * Reads signed catalog, manifest and delivery files plus content blocks from a local repository
 * folder, checks them against trusted keys, and writes files atomically. The constructor fixes the
 * root as a full path and copies each trusted key array, so later changes to the caller's arrays
 * have no effect. Catalog verifies the catalog envelope. Release loads a release manifest and
 * cross-checks it against its catalog entry, and TryDelivery then loads that release's optional
 * delivery index. File reads for the catalog, manifest, delivery index and pack ranges each
 * enforce a size limit.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Parasites.PatchCore.Installation;
namespace Parasites.PatchCore.Distribution;
public sealed class ReleaseRepository
{
    public string Root { get; }
    public IReadOnlyDictionary<string,byte[]> Trust { get; }
    public ReleaseRepository(string root,IReadOnlyDictionary<string,byte[]> trust)
    { Root=Path.GetFullPath(root);SafePaths.RejectReparsePoints(Root);Trust=trust.ToDictionary(p=>p.Key,p=>p.Value.ToArray());}
    public byte[] CatalogEnvelope()=>Read(SafePaths.Resolve(Root,"catalog.signed.json"),CatalogFormat.MaxEnvelope);
    /// <summary>
    /// The trust file is at most 16 KiB and holds 1 to 8 entries. Each entry has a valid ID and a
    /// key of 1 to 512 bytes, read from JSON as Base64.
    /// </summary>
    public static Dictionary<string,byte[]> ReadTrust(string path)
    {var bytes=Read(path,16*1024);ManifestJson.CheckJson(bytes,16*1024);var trust=JsonSerializer.Deserialize<Dictionary<string,byte[]>>(bytes,ManifestJson.Options)??throw new InvalidDataException("Missing trust file.");
     if(trust.Count<1||trust.Count>8||trust.Keys.Any(k=>!ManifestValidator.IsReleaseId(k))||trust.Values.Any(v=>v is null||v.Length is <1 or>512))throw new InvalidDataException("Invalid trust file.");return trust;}
    public ReleaseCatalog Catalog()=>CatalogFormat.Verify(CatalogEnvelope(),Trust);
    public VerifiedRelease Release(ReleaseInfo info)
    {
        if(!ManifestValidator.IsReleaseId(info.Id))throw new InvalidDataException("Invalid release ID.");
        // Manifests are capped at 24 MiB.
        var verified=VerifiedRelease.Verify(Read(SafePaths.Resolve(Root,"releases/"+info.Id+"/manifest.signed.json"),VerifiedRelease.MaxEnvelope),Trust);var manifest=verified.Manifest;
        // The catalog entry must agree with the manifest's fingerprint, ID, channel, sequence and
        // total file length, so an entry cannot point at a different manifest.
        if(verified.Fingerprint!=info.Fingerprint||manifest.ReleaseId!=info.Id||manifest.Channel!=info.Channel||manifest.Sequence!=info.Sequence||manifest.Files.Sum(f=>f.Length)!=info.FullBytes)throw new InvalidDataException("Catalog/manifest mismatch.");
        return verified;
    }
    public VerifiedDeliveryIndex? TryDelivery(VerifiedRelease release)
    {
        var id=release.Manifest.ReleaseId;if(!ManifestValidator.IsReleaseId(id))throw new InvalidDataException("Invalid release ID.");
        var path=SafePaths.Resolve(Root,"releases/"+id+"/delivery.signed.json");
        // A missing file or folder means the release has no delivery index and returns null.
        // Verification and other I/O errors propagate.
        try{return VerifiedDeliveryIndex.Verify(Read(path,DeliveryFormat.MaxEnvelope),release,Trust);}
        catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}
    }
    public async ValueTask<byte[]> BlockAsync(Block block,CancellationToken ct)
    {
        // Missing storage is reported as an IOException, so that a null block is not mistaken for
        // corruption.
        if(!Directory.Exists(SafePaths.Resolve(Root,"objects")))throw new IOException("Block storage unavailable.");
        return await new BlockStore(SafePaths.Resolve(Root,"objects"),true).TryReadAsync(block,ct)??throw new InvalidDataException("Block unavailable or corrupt.");
    }
    public async ValueTask<byte[]> ReadPackRangeAsync(string hash,long packLength,long offset,int length,CancellationToken ct)
    {
        // The bound check is written as offset > packLength - length to avoid overflow. For
        // example, with packLength 100 and length 40, the largest allowed offset is 60. Packs are
        // capped at 64 MiB and reads at 8 MiB.
        if(!ManifestValidator.IsHash(hash)||packLength is<=0 or >DeliveryFormat.MaxPackBytes||offset<0||length is<=0 or>8*1024*1024||offset>packLength-length)throw new InvalidDataException("Invalid delivery pack range.");
        var path=SafePaths.Resolve(Root,DeliveryFormat.PackObjectKey(hash));
        await using var file=WindowsPathLease.OpenReadable(path,randomAccess:true,delete:false);
        // The pack on disk must have exactly the length the caller expects.
        if(file.Length!=packLength)throw new InvalidDataException("Delivery pack size mismatch.");
        file.Position=offset;
        var bytes=new byte[length];
        await file.ReadExactlyAsync(bytes,ct);
        return bytes;
    }
    public static byte[] Read(string path,int limit)
    {
        SafePaths.RejectReparsePoints(path);
        using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);
        // Empty files are rejected. The upper bound keeps the length within int range for the cast
        // below.
        if(file.Length is <=0 or>int.MaxValue||file.Length>limit)throw new InvalidDataException("Repository file size limit.");
        var bytes=new byte[(int)file.Length];file.ReadExactly(bytes);return bytes;
    }
    public static void WriteAtomic(string path,byte[] bytes)=>WriteAtomic(path,new MemoryStream(bytes,false));
    public static void WriteAtomic(string path,Stream content)
    {
        // The parent lease stays open for the whole write and move.
        using var parent=WindowsPathLease.Parent(path,true);
        // A random temporary name beside the target keeps the move within one folder.
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{using(var file=WindowsPathLease.OpenWritable(temporary,false,true))
                {content.CopyTo(file);file.Flush(true);}
            WindowsPathLease.Move(temporary,path,true);}
        finally{if(File.Exists(temporary))WindowsPathLease.DeleteFile(temporary);}
    }
}
