/*
 * Fetches a signed release catalog from a fixed HTTPS origin, verifies it against the given trust
 * keys, and keeps the last accepted copy in memory and, optionally, in a cache file. The
 * constructor seeds that copy from the cache file and drops it if reading or verification fails.
 * RefreshAsync rejects expired or rolled-back catalogs by comparing against that copy, then
 * replaces it and rewrites the cache.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Http.Json;
using Parasites.PatchCore.Distribution;

namespace Parasites.Accounts;

/// <summary>Verified distribution metadata.</summary>
public sealed record CatalogSnapshot(ReleaseCatalog Catalog, bool FromCache, bool Fresh);

public sealed class CatalogClient
{
    private readonly HttpClient http; private readonly Uri endpoint;
    private readonly Dictionary<string, byte[]> trust;
    private readonly string? cachePath;
    private readonly ServiceTimeProvider time;
    /// <summary>
    /// Runs one refresh at a time, so the rollback check and the update of previous and
    /// previousBytes cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1, 1);
    /// <summary>
    /// Last accepted catalog and its exact bytes, always set or cleared together.
    /// </summary>
    private ReleaseCatalog? previous; private byte[]? previousBytes;
    public CatalogClient(Uri origin, HttpClient http, IReadOnlyDictionary<string, byte[]> trust, string? cachePath = null, TimeProvider? time = null)
    {
        if (!origin.IsAbsoluteUri || origin.Scheme != "https" || origin.AbsolutePath != "/" ||
            origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0)
            throw new ArgumentException("A fixed HTTPS origin is required.");
        endpoint = new Uri(origin, "v1/catalog");
        this.http = http; this.cachePath = cachePath;
        this.time = new ServiceTimeProvider(time ?? TimeProvider.System);
        // Copies each key's bytes, so later changes to the caller's arrays cannot alter
        // verification.
        this.trust = trust.ToDictionary(p => p.Key, p => p.Value.ToArray());
        if (cachePath is not null && File.Exists(cachePath))
        {
            // An unreadable or unverifiable cache is discarded instead of failing construction,
            // which leaves no baseline for the rollback check.
            try
            {
                previousBytes = ReleaseRepository.Read(cachePath, CatalogFormat.MaxEnvelope);
                previous = CatalogFormat.Verify(previousBytes, this.trust);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or FormatException or ArgumentException)
            { previous = null; previousBytes = null; }
        }
    }
    /// <summary>
    /// Fresh is recomputed on every read, so a cached snapshot can turn stale without a refresh.
    /// </summary>
    public CatalogSnapshot? Cached => previous is null ? null : new(previous,
        true, CatalogFormat.IsFresh(previous, time.GetUtcNow()));
    public DateTimeOffset UtcNow => time.GetUtcNow();
    public Task<PublicNewsPost> ReadLinkedPostAsync(string url, CancellationToken ct)
        => new NewsPostClient(new Uri(endpoint.GetLeftPart(UriPartial.Authority)), http).ReadAsync(url, ct);
    public async Task<CatalogSnapshot> RefreshAsync(CancellationToken ct = default)
    {
        await serial.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(20));
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            // A redirect changes RequestUri and is rejected, as is any content encoding.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0 ||
                response.RequestMessage?.RequestUri != endpoint)
                throw new HttpRequestException("Catalog unavailable.");
            // Rejects early on the declared length; the read loop enforces the same limit when
            // Content-Length is absent or wrong.
            const long limit = CatalogFormat.MaxEnvelope; if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Catalog size limit.");
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var output = new MemoryStream();
            var buffer = new byte[64 * 1024]; int n;
            while ((n = await stream.ReadAsync(buffer, deadline.Token).ConfigureAwait(false)) != 0)
            {
                if (output.Length + n > limit) throw new InvalidDataException("Catalog size limit.");
                output.Write(buffer, 0, n);
            }
            var bytes = output.ToArray(); var catalog = CatalogFormat.Verify(bytes, trust);
            // The time provider only sees response headers after the body has verified.
            time.Observe(response.Headers);
            var now = time.GetUtcNow();
            // With revision 7 stored, 6 fails, 7 passes only with identical bytes, and 8 passes;
            // an expired catalog always fails.
            if (!CatalogFormat.IsFresh(catalog, now) || previous is not null &&
                (catalog.Revision < previous.Revision ||
                 catalog.Revision == previous.Revision && !bytes.SequenceEqual(previousBytes!)))
                throw new InvalidDataException("Expired or rolled back catalog.");
            if (cachePath is not null && (previousBytes is null || !bytes.SequenceEqual(previousBytes)))
                ReleaseRepository.WriteAtomic(cachePath, bytes);
            previous = catalog; previousBytes = bytes;
            return new(catalog, false, true);
        }
        finally { serial.Release(); }
    }
}
