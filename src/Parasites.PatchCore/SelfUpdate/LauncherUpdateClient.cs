/*
 * Fetches and verifies the signed launcher manifest from one HTTPS origin, then downloads each
 * listed file into a cache folder named by the manifest's hash. LatestAsync returns both the
 * verified manifest and its raw envelope. DownloadAsync takes that envelope and verifies it again.
 * For each file it reuses a cached copy whose size and SHA-256 match, or downloads it under a
 * per-file deadline. Every response passes a status and declared-length check, and CopyBounded
 * enforces the signed size while streaming.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Parasites.PatchCore.Distribution;
using Parasites.PatchCore.Installation;
namespace Parasites.PatchCore.SelfUpdate;

/// <summary>Signed opaque launcher-update origin; server selection never grants launcher authority.</summary>
public sealed class LauncherUpdateClient
{
    private readonly Uri origin; private readonly HttpClient http; private readonly IReadOnlyDictionary<string,byte[]> trust;
    public LauncherUpdateClient(Uri origin,HttpClient http,IReadOnlyDictionary<string,byte[]> trust){
        // The origin must be a bare https root, so relative paths such as releases/... resolve
        // directly under the host.
        if(!origin.IsAbsoluteUri||origin.Scheme!="https"||origin.UserInfo.Length!=0||origin.AbsolutePath!="/"||origin.Query.Length!=0||origin.Fragment.Length!=0)throw new ArgumentException("An HTTPS update origin is required.");
        this.origin=origin;this.http=http;this.trust=trust;
    }
    /// <summary>
    /// Redirects and cookies are off, and there is no overall client timeout because each call sets
    /// its own deadline through a linked token.
    /// </summary>
    public static HttpClient CreateHttpClient()=>new(new SocketsHttpHandler{AllowAutoRedirect=false,UseCookies=false,ConnectTimeout=TimeSpan.FromSeconds(6)}){Timeout=Timeout.InfiniteTimeSpan};
    public async Task<(LauncherUpdateManifest Manifest,byte[] Envelope)> LatestAsync(CancellationToken ct)
    {
        // The manifest fetch gets 10 seconds in total and also stops early if the caller cancels.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(10));
        using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(origin,"launcher-manifest.signed.json"));request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true};
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token).ConfigureAwait(false);
        RequireResponse(response,LauncherUpdateFormat.MaxEnvelope);await using Stream stream=await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);using MemoryStream buffer=new();
        await CopyBounded(stream,buffer,LauncherUpdateFormat.MaxEnvelope,null,deadline.Token).ConfigureAwait(false); byte[] envelope=buffer.ToArray();
        return(LauncherUpdateFormat.Verify(envelope,trust),envelope);
    }
    public async Task<string> DownloadAsync(byte[] envelope,string cacheRoot,IProgress<double>? progress,CancellationToken ct)
    {
        // Naming the folder by the envelope hash gives each distinct manifest its own folder and
        // lets a repeated download reuse it.
        var manifest=LauncherUpdateFormat.Verify(envelope,trust);string folder=SafePaths.Resolve(Path.GetFullPath(cacheRoot),BlockStore.Hash(envelope));
        using var _=WindowsPathLease.Directory(folder,true);ReleaseRepository.WriteAtomic(SafePaths.Resolve(folder,"launcher-manifest.signed.json"),envelope);
        long total=manifest.Files.Sum(f=>f.Length),completed=0;
        foreach(LauncherUpdateFile file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();string path=SafePaths.Resolve(folder,file.Path);using var _leaf=WindowsPathLease.Parent(path,true);bool reuse=false;
            // A cached file is reused only if both its length and its lowercase hex SHA-256 match
            // the manifest entry.
            if(File.Exists(path)){await using var existing=WindowsPathLease.OpenReadable(path,true,false);reuse=existing.Length==file.Length&&Convert.ToHexStringLower(await SHA256.HashDataAsync(existing,ct).ConfigureAwait(false))==file.Sha256;}
            if(!reuse)
            {
                // Each path segment is escaped on its own so the slashes stay separators: app/My
                // File.dll becomes app/My%20File.dll.
                using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromMinutes(5));string relative="releases/"+Uri.EscapeDataString(manifest.ReleaseId)+"/"+string.Join('/',file.Path.Split('/').Select(Uri.EscapeDataString));
                using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(origin,relative));using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token).ConfigureAwait(false);
                RequireResponse(response,file.Length);await using Stream input=await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);await using var output=WindowsPathLease.OpenWritable(path,true,false);output.SetLength(0);
                // Progress is a percent over all files: with 200 bytes in total, 100 done and 50
                // read, it reports 75.
                long written=await CopyBounded(input,output,file.Length,bytes=>progress?.Report(total==0?100:(completed+bytes)*100.0/total),deadline.Token).ConfigureAwait(false);output.Flush(true);output.Position=0;
                // The written file is re-read from the start and hashed, and a short body or a
                // wrong hash throws.
                if(written!=file.Length||Convert.ToHexStringLower(await SHA256.HashDataAsync(output,ct).ConfigureAwait(false))!=file.Sha256)throw new InvalidDataException("Launcher download hash mismatch.");
            }
            completed+=file.Length;progress?.Report(total==0?100:completed*100.0/total);
        }
        ReleaseRepository.WriteAtomic(SafePaths.Resolve(folder,"launcher-manifest.signed.json"),envelope);return folder;
    }
    /// <summary>
    /// Only status 200 passes, and a missing Content-Length is allowed here because the limit is
    /// enforced while copying.
    /// </summary>
    private static void RequireResponse(HttpResponseMessage response,long max){ if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.Content.Headers.ContentLength>max)throw new IOException("Launcher update response rejected."); }
    /// <summary>
    /// Throws as soon as the running total exceeds max, before that chunk is written, and reports
    /// the running total after each write.
    /// </summary>
    private static async Task<long> CopyBounded(Stream input,Stream output,long max,Action<long>? progress,CancellationToken ct)
    { byte[] bytes=new byte[128*1024];long total=0;while(true){int read=await input.ReadAsync(bytes,ct).ConfigureAwait(false);if(read==0)return total;total=checked(total+read);if(total>max)throw new InvalidDataException("Launcher download exceeds its signed size.");await output.WriteAsync(bytes.AsMemory(0,read),ct).ConfigureAwait(false);progress?.Invoke(total);}}
}
