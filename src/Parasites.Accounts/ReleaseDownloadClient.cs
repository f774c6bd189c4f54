/*
 * Fetches signed release manifests, channel access, short-lived download grants and optional
 * delivery indexes from a fixed HTTPS origin, and builds block sources that download with those
 * grants. Every server call runs through Send inside the account coordinator's authorized
 * callback, which attaches the bearer token, applies a deadline and maps HTTP statuses to account
 * error codes. Supplied releases are verified again against the trust keys to derive the id and
 * fingerprint scope, and grants and delivery indexes are keyed by that fingerprint. Delivery
 * indexes sit in a two-entry in-memory recency cache under a semaphore and can be mirrored to a
 * disk directory that is pruned to two valid files.
 */
#pragma warning disable CA2000 // Shared short-lived buffers and response handles are deliberately bounded and disposed on each path.
using Parasites.PatchCore;
using Parasites.PatchCore.Diagnostics;
using Parasites.PatchCore.Distribution;
using Parasites.PatchCore.Installation;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Parasites.Accounts;

public sealed class ReleaseDownloadClient : IInstallAuthorization
{
 readonly Uri origin;
 readonly Uri downloadOrigin;
 readonly HttpClient http;
 readonly AccountCoordinator account; readonly IReadOnlyDictionary<string, byte[]> trust; readonly Func<HttpMessageHandler>? handler; readonly TimeProvider time;
 readonly string? metadataCacheDirectory;
 /// <summary>
 /// Grants keyed by release fingerprint, each holding a local expiry clamped to at most five
 /// minutes after receipt.
 /// </summary>
 readonly ConcurrentDictionary<string, Grant> grants = new();
 /// <summary>
 /// Serializes every read and write of deliveryCache and deliveryRecency, since neither collection
 /// is thread-safe; deliveryRecency runs from least to most recently used.
 /// </summary>
 readonly SemaphoreSlim deliveryGate = new(1, 1);
 readonly Dictionary<string, VerifiedDeliveryIndex> deliveryCache = new(StringComparer.Ordinal);
 readonly LinkedList<string> deliveryRecency = [];

 public ReleaseDownloadClient(
  Uri origin,
  HttpClient http,
  AccountCoordinator account,
  IReadOnlyDictionary<string, byte[]> trust,
  Func<HttpMessageHandler>? blockHandler = null,
  TimeProvider? time = null,
  Uri? downloadOrigin = null,
  string? metadataCacheDirectory = null)
 {
  RequireOrigin(origin);
  // The download origin falls back to the metadata origin, and both must pass the same origin
  // check.
  this.downloadOrigin = downloadOrigin ?? origin;
  RequireOrigin(this.downloadOrigin);
  this.origin = origin;
  this.http = http;
  // Each trust key's bytes are copied with ToArray, so later changes to the caller's arrays cannot
  // alter verification.
  this.account = account; this.trust = trust.ToDictionary(static p => p.Key, static p => p.Value.ToArray()); handler = blockHandler; this.time = time ?? TimeProvider.System;
  if(metadataCacheDirectory is not null)
  {
   // The cache path must be absolute, is normalized, and must not be a reparse point before the
   // first prune runs with no fingerprint to keep.
   if(!Path.IsPathFullyQualified(metadataCacheDirectory)) throw new ArgumentException("Metadata cache requires an absolute path.");
   this.metadataCacheDirectory = Path.GetFullPath(metadataCacheDirectory);
   SafePaths.RejectReparsePoints(this.metadataCacheDirectory);
   PruneMetadataCache();
  }
 }

 static void RequireOrigin(Uri value) { if (!value.IsAbsoluteUri || value.Scheme != "https" || value.AbsolutePath != "/" || value.UserInfo.Length != 0 || value.Query.Length != 0 || value.Fragment.Length != 0) throw new ArgumentException("A fixed HTTPS origin is required."); }
 public async Task<VerifiedRelease> GetReleaseAsync(string id, CancellationToken ct = default)
 {
   PreparationDiagnostic.Step(PreparationStep.TransportStarted);
   // The id is validated before it is interpolated into the request path.
   ValidateId(id);
   var bytes = await account.AuthorizedAsync((t, c) => Send(HttpMethod.Get, $"v1/releases/{id}/manifest", t, VerifiedRelease.MaxEnvelope, c, compressedMetadata:true), ct);
   PreparationDiagnostic.Step(PreparationStep.IdentityVerificationStarted);
   var release = VerifiedRelease.Verify(bytes, trust);
   // A validly signed manifest for a different release is rejected here.
   if(release.Manifest.ReleaseId != id) throw new InvalidDataException("Unexpected release.");
   return release;
 }
 public async Task<bool> HasBetaAccessAsync(CancellationToken ct = default) => (await GetChannelAccessAsync(ct)).Beta;
 public async Task<(bool Beta,bool Privileged)> GetChannelAccessAsync(CancellationToken ct = default)
 {
   var body=await account.AuthorizedAsync((t,c)=>Send(HttpMethod.Get,"v1/channels",t,4096,c),ct); using var document=JsonDocument.Parse(body); var c=document.RootElement.GetProperty("channels").EnumerateArray().Select(x=>x.GetString()).ToArray();
   // Channels must be drawn only from stable and beta, contain no duplicates, and include stable.
   if(c.Any(x=>x is not("stable"or"beta"))||c.Distinct().Count()!=c.Length||!c.Contains("stable")) throw new InvalidDataException("Invalid channels.");
   var beta=c.Contains("beta");
   // A missing privileged flag defaults to the beta result; privileged without beta is rejected,
   // so ["stable"] with privileged true throws.
   var privileged=document.RootElement.TryGetProperty("privileged",out var value)?value.GetBoolean():beta;
   return privileged&&!beta?throw new InvalidDataException("Invalid privileged access."):(beta,privileged);
 }
 public async Task<VerifiedRelease> GetReleaseAsync(ReleaseInfo info, CancellationToken ct = default)
 {
   var release = await GetReleaseAsync(info.Id, ct).ConfigureAwait(false);
   PreparationDiagnostic.Step(PreparationStep.CatalogMatchingStarted);
   var manifest = release.Manifest;
   // The catalog entry must match the signed manifest exactly, including FullBytes equal to the
   // sum of all file lengths.
   if(release.Fingerprint != info.Fingerprint || manifest.Sequence != info.Sequence || manifest.Channel != info.Channel || manifest.Files.Sum(f => f.Length) != info.FullBytes) throw new InvalidDataException("Catalog/manifest mismatch.");
   return release;
 }
 /// <summary>
 /// Passing force as true skips any cached grant and always requests a new one.
 /// </summary>
 public async Task AuthorizeNewAsync(VerifiedRelease release, CancellationToken ct) => await GetGrant(VerifyScope(release), true, ct);

 sealed record GrantScope(string Id, string Fingerprint);
 /// <summary>
 /// The envelope is verified again rather than trusting the fields of the supplied object, so the
 /// scope reflects only signed data.
 /// </summary>
 GrantScope VerifyScope(VerifiedRelease supplied) { var verified=VerifiedRelease.Verify(supplied.Envelope,trust); return new(verified.Manifest.ReleaseId,verified.Fingerprint); }

 public IBlockSource CreateSource(VerifiedRelease release)
 {
   var scope = VerifyScope(release);
   return new NegotiatedBlockSource(async ct => {
     // When no delivery index exists the factory falls back to a plain HttpBlockSource; both kinds
     // obtain grants on demand through GetGrant with the same scope.
     var delivery = await GetDeliveryAsync(release, scope, ct).ConfigureAwait(false);
     return delivery is not null
       ? new PackedHttpBlockSource(downloadOrigin, delivery, (f, c) => GetGrant(scope, f, c), handler?.Invoke(), 4, 8 * 1024 * 1024)
       : new HttpBlockSource(downloadOrigin, scope.Id, (f, c) => GetGrant(scope, f, c), handler?.Invoke());
   });
 }

 async Task<VerifiedDeliveryIndex?> GetDeliveryAsync(VerifiedRelease release,GrantScope scope,CancellationToken ct)
 {
  await deliveryGate.WaitAsync(ct).ConfigureAwait(false);
  try
  {
   if(deliveryCache.TryGetValue(scope.Fingerprint,out var memory))
   {
    // A memory hit moves the fingerprint to the most recent end and keeps its disk file during
    // pruning.
    deliveryRecency.Remove(scope.Fingerprint); deliveryRecency.AddLast(scope.Fingerprint); PruneMetadataCache(scope.Fingerprint); return memory;
   }
   var path=metadataCacheDirectory is null?null:SafePaths.Resolve(metadataCacheDirectory,scope.Fingerprint+".delivery.signed.json");
   // Any read or verification failure of the disk copy is treated as a cache miss and falls
   // through to the network.
   if(path is not null) try { memory = VerifiedDeliveryIndex.Verify(ReleaseRepository.Read(path, DeliveryFormat.MaxEnvelope), release, trust); } catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException or ArgumentException) { memory = null; }
   if(memory is null)
   {
    var body=await account.AuthorizedAsync((t,c)=>Send(HttpMethod.Get,$"v1/releases/{scope.Id}/delivery",t,DeliveryFormat.MaxEnvelope,c,allowMissing:true,compressedMetadata:true),ct).ConfigureAwait(false);
    // A 404 reaches here as an empty body through allowMissing and means the release has no
    // delivery index.
    if(body.Length==0) return null;
    memory=VerifiedDeliveryIndex.Verify(body,release,trust);
    // Disk writes are best-effort; a failure still returns the verified index from memory.
    if(path is not null) try{ReleaseRepository.WriteAtomic(path,memory.Envelope);}catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException){}
   }
   // Evicts the oldest entries until fewer than two remain, so after the Add the cache holds at
   // most two.
   while(deliveryCache.Count>=2) { deliveryCache.Remove(deliveryRecency.First!.Value); deliveryRecency.RemoveFirst(); }
   deliveryCache.Add(scope.Fingerprint,memory); deliveryRecency.AddLast(scope.Fingerprint); PruneMetadataCache(scope.Fingerprint); return memory;
  }
  finally
  {
   deliveryGate.Release();
  }
 }
 void PruneMetadataCache(string? keepFingerprint=null)
 {
  if(metadataCacheDirectory is null||!Directory.Exists(metadataCacheDirectory))return;
  // Remove only bounded descendant names and otherwise leave unrelated owner data untouched.
  try
  {
   using var scope=WindowsPathLease.Directory(metadataCacheDirectory,traverseDirectReparse:false);
   // Only files whose stem is a hash are considered, ordered with the kept fingerprint first and
   // then newest write time first.
   var files=Directory.EnumerateFiles(metadataCacheDirectory,"*.delivery.signed.json")
      .Where(path=>ManifestValidator.IsHash(Path.GetFileName(path)[..^".delivery.signed.json".Length]))
      .Select(path=>new FileInfo(path))
      .OrderByDescending(file=>file.Name==keepFingerprint+".delivery.signed.json")
      .ThenByDescending(file=>file.LastWriteTimeUtc)
      .ToArray();
   var retained=0;
   foreach(var file in files)
   {
    var length=file.Length;
    // The first two files with a length in the range 1 to MaxEnvelope are kept; empty, oversized
    // and all later files are deleted.
    if(length is > 0 and <= DeliveryFormat.MaxEnvelope&&retained<2) { retained++; continue; }
    WindowsPathLease.DeleteFile(file.FullName);
   }
  }catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException){}
 }
 sealed record Grant(string Token,string ReleaseId,string Fingerprint,DateTimeOffset ExpiresAt);
 async ValueTask<string> GetGrant(GrantScope release,bool force,CancellationToken ct)
 {
   string id=release.Id;
   // A cached token is reused only while more than five seconds of its local lifetime remain.
   if(!force&&grants.TryGetValue(release.Fingerprint,out var cached)&&cached.ExpiresAt>time.GetUtcNow()+TimeSpan.FromSeconds(5)) return cached.Token;
   // The old entry is dropped before fetching, so a failed request leaves no stale grant behind.
   grants.TryRemove(release.Fingerprint,out _);
   DateTimeOffset? serverDate = null;
   try
   {
    var body=await account.AuthorizedAsync((t,c)=>Send(HttpMethod.Post,$"v1/releases/{id}/grant",t,8192,c,receivedDate: date=>serverDate=date),ct);
    var value=JsonSerializer.Deserialize<Grant>(body,new JsonSerializerOptions(JsonSerializerDefaults.Web));
    if(value is null) throw InvalidGrant(FailureReason.GrantMissingBearer);
    if(value.ReleaseId!=id) throw InvalidGrant(FailureReason.GrantReleaseMismatch);
    if(value.Fingerprint!=release.Fingerprint) throw InvalidGrant(FailureReason.GrantIdentityMismatch);
    // Tokens must be 1 to 2048 characters of ASCII letters, digits, '-', '.' or '_'.
    if(value.Token is not { Length: > 0 and <= 2048} || value.Token.Any(c=>!(char.IsAsciiLetterOrDigit(c)||c is '-' or '.' or '_'))) throw InvalidGrant(FailureReason.GrantTokenInvalid);
    var received=time.GetUtcNow();
    // Lifetime is measured from the server's Date header when present, so clock skew between
    // client and server does not distort it.
    var remaining=value.ExpiresAt-(serverDate??received);
    if(remaining<=TimeSpan.Zero) throw InvalidGrant(FailureReason.GrantExpiredOnArrival);
    // The one-second allowance applies only with a server Date, whose value has whole-second
    // precision; ExpiresAt 5m0.8s after Date still passes.
    if(remaining>TimeSpan.FromMinutes(5)+(serverDate is null?TimeSpan.Zero:TimeSpan.FromSeconds(1))) throw InvalidGrant(FailureReason.GrantLifetimeExceeded);
    // Local expiry is anchored to the local receipt time and capped at five minutes, so 5m0.5s
    // remaining becomes received plus 5m.
    grants[release.Fingerprint]=value with { ExpiresAt=received+(remaining>TimeSpan.FromMinutes(5)?TimeSpan.FromMinutes(5):remaining)};
    return value.Token;
   }
   catch(AccountException ex) when(ex.Code is "forbidden" or "invalid_session" or "refresh_required" or "sign_in_required") { throw new DownloadNotAuthorizedException(); }
 }
 static InvalidDataException InvalidGrant(FailureReason reason)
 {
  PreparationDiagnostic.Reason(reason);
  return new InvalidDataException("Invalid download grant.");
 }
 async Task<byte[]> Send(HttpMethod method,string path,string token,int limit,CancellationToken ct,bool allowMissing=false,bool compressedMetadata=false,Action<DateTimeOffset?>? receivedDate=null)
 {
   using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
   // Compressed metadata gets a three-minute deadline and other calls thirty seconds, both also
   // cancelled by the caller's token.
   deadline.CancelAfter(compressedMetadata ? TimeSpan.FromMinutes(3) : TimeSpan.FromSeconds(30));
   try
   {
     using var request=new HttpRequestMessage(method,new Uri(origin,path)); request.Headers.Authorization=new("Bearer",token);
     if(compressedMetadata) request.Headers.AcceptEncoding.Add(new("br"));
     using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token).ConfigureAwait(false);
     PreparationDiagnostic.Response((int)response.StatusCode,
      response.Headers.TryGetValues("X-Parasites-Request-Id",out var requestIds)
        ? requestIds.FirstOrDefault() : null);
     // A response whose final request URI differs from the one sent, as after a redirect, is
     // treated as unavailable.
     if(response.RequestMessage?.RequestUri!=request.RequestUri) throw new AccountException("unavailable");
     receivedDate?.Invoke(response.Headers.Date);
     // Error bodies are recorded for diagnostics before the status is mapped to an account error
     // code.
     if(!response.IsSuccessStatusCode) await RecordServerFailure(response,deadline.Token).ConfigureAwait(false);
     if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized) throw new AccountException("invalid_session");
     if(response.StatusCode==System.Net.HttpStatusCode.Conflict) throw new AccountException("refresh_required");
     if(response.StatusCode==System.Net.HttpStatusCode.Forbidden) throw new AccountException("forbidden");
     if(response.StatusCode==System.Net.HttpStatusCode.Gone) throw new AccountException("download_expired");
     if(response.StatusCode==System.Net.HttpStatusCode.TooManyRequests) throw new AccountException("rate_limited");
     if(allowMissing&&response.StatusCode==System.Net.HttpStatusCode.NotFound) return [];
     // Any other status, including successful ones other than 200, is reported as unavailable.
     if(response.StatusCode!=System.Net.HttpStatusCode.OK) throw new AccountException("unavailable");
     return await MetadataBody.ReadAsync(response,limit,compressedMetadata,deadline.Token).ConfigureAwait(false);
   }
   catch(OperationCanceledException) when(!ct.IsCancellationRequested)
   {
     PreparationDiagnostic.Reason(FailureReason.MetadataDeadlineExpired);
     throw new AccountException("unavailable");
   }
   catch(HttpRequestException ex)
   {
     PreparationDiagnostic.Transport(ex);
     throw new AccountException("unavailable");
   }
 }

 static async Task RecordServerFailure(HttpResponseMessage response,CancellationToken ct)
 {
  PreparationDiagnostic.ServerError();
  // A declared length over 4096 bytes skips reading the body entirely.
  if(response.Content.Headers.ContentLength > 4096) return;
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
  deadline.CancelAfter(TimeSpan.FromSeconds(1));
  try
  {
   await using var input=await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
   // Reading up to 4097 bytes detects bodies that exceed 4096 without a declared length, and those
   // are discarded.
   var bytes=new byte[4097]; var count=await input.ReadAtLeastAsync(bytes,bytes.Length,false,deadline.Token).ConfigureAwait(false);
   if(count>4096) return;
   using var document=JsonDocument.Parse(bytes.AsMemory(0,count));
   if(document.RootElement.ValueKind==JsonValueKind.Object&&document.RootElement.TryGetProperty("error",out var error)&&error.ValueKind==JsonValueKind.String)
     PreparationDiagnostic.ServerError(error.GetString());
  }
  catch(Exception ex) when(ex is IOException or JsonException or HttpRequestException or OperationCanceledException) { }
 }
 static void ValidateId(string id) { if(!ManifestValidator.IsReleaseId(id)) throw new InvalidDataException("Invalid release ID."); }
}
