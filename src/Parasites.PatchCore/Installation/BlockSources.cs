/*
 * Block sources for releases without, or before, a delivery index. HttpBlockSource fetches one
 * block per request from the download origin with the grant as bearer token and checks its hash.
 * NegotiatedBlockSource asks the release service which delivery a release has only when the
 * engine prepares or fetches, then hands the plan to the source it got.
 */
using System.Net;
using Parasites.PatchCore.Diagnostics;

namespace Parasites.PatchCore.Installation;

public sealed class HttpBlockSource : IBlockSource
{
    private readonly HttpClient _client; private readonly Uri _origin; private readonly string _releaseId;
    private readonly Func<bool, CancellationToken, ValueTask<string>> _grant;
    private long _networkBytes;
    public bool IsNetwork => true;
    public long NetworkBytesRead => Interlocked.Read(ref _networkBytes);

    public HttpBlockSource(Uri origin, string releaseId, Func<bool, CancellationToken, ValueTask<string>> grant, HttpMessageHandler? handler = null)
    {
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps || !origin.AbsolutePath.EndsWith('/')) throw new ArgumentException("A configured HTTPS download origin ending in / is required.", nameof(origin));
        if (!ManifestValidator.IsReleaseId(releaseId)) throw new InvalidDataException("Invalid release ID.");
        _origin = origin; _releaseId = releaseId; _grant = grant;
        _client = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None, ConnectTimeout = TimeSpan.FromSeconds(15) }) { Timeout = TimeSpan.FromSeconds(60) };
    }

    public async ValueTask<byte[]> FetchAsync(Block block, CancellationToken ct)
    {
        if (!ManifestValidator.IsHash(block.Sha256) || block.Length is <= 0 or > ManifestValidator.MaxBlockBytes) throw new InvalidDataException("Invalid block.");
        Exception? failure = null;
        for (int attempt = 0, refreshed = 0; attempt < 3; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_origin, $"releases/{Uri.EscapeDataString(_releaseId)}/blocks/{block.Sha256}"));
            request.Headers.Authorization = new("Bearer", await _grant(refreshed == 1, ct));
            try
            {
                using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                if (response.StatusCode == HttpStatusCode.Unauthorized && refreshed++ == 0) { attempt--; continue; }
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new DownloadNotAuthorizedException();
                if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is { } n && n != block.Length) { failure = new IOException($"Block request failed ({(int)response.StatusCode})."); await DownloadRetryPolicy.WaitAsync(attempt + 1, DownloadRetryPolicy.RetryAfter(response.Headers), ct); continue; }
                var bytes = new byte[block.Length];
                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                await stream.ReadExactlyAsync(bytes, ct);
                if (await stream.ReadAsync(new byte[1], ct) != 0 || BlockStore.Hash(bytes) != block.Sha256) throw new InvalidDataException("Downloaded block failed verification.");
                Interlocked.Add(ref _networkBytes, bytes.Length);
                return bytes;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or EndOfStreamException or TaskCanceledException) { failure = ex; }
        }
        throw new DownloadInterruptedException("Block download interrupted; verified blocks remain cached.", failure);
    }

    public void Dispose() => _client.Dispose();
}

public sealed class NegotiatedBlockSource(Func<CancellationToken, Task<IBlockSource>> negotiate) : IPlannedBlockSource
{
    private IBlockSource? _inner; private IReadOnlyList<Block>? _missing;
    private readonly SemaphoreSlim _gate = new(1, 1);
    public bool IsNetwork => true;
    public long NetworkBytesRead => _inner?.NetworkBytesRead ?? 0;
    public TransferDiagnostic? TransferDiagnostics => _inner?.TransferDiagnostics;
    public long? PlannedNetworkBytes => _inner is IPlannedBlockSource planned ? planned.PlannedNetworkBytes : _missing?.Sum(b => (long)b.Length);

    public void Plan(IReadOnlyList<Block> missing) { _missing = missing; if (_inner is IPlannedBlockSource planned) planned.Plan(missing); }

    public async ValueTask PrepareAsync(CancellationToken ct)
    {
        var inner = await InnerAsync(ct);
        if (inner is IPlannedBlockSource planned) { if (_missing is not null) planned.Plan(_missing); await planned.PrepareAsync(ct); }
    }

    public async ValueTask FetchPlannedAsync(Func<Block, byte[], CancellationToken, ValueTask> store, long bytesPerSecond, CancellationToken ct)
    {
        var inner = await InnerAsync(ct);
        if (inner is IPlannedBlockSource planned) { await planned.FetchPlannedAsync(store, bytesPerSecond, ct); return; }
        foreach (var block in _missing ?? throw new InvalidOperationException("Plan the missing blocks before downloading.")) await store(block, await inner.FetchAsync(block, ct), ct);
    }

    public async ValueTask<byte[]> FetchAsync(Block block, CancellationToken ct) => await (await InnerAsync(ct)).FetchAsync(block, ct);

    private async Task<IBlockSource> InnerAsync(CancellationToken ct)
    {
        if (_inner is { } ready) return ready;
        await _gate.WaitAsync(ct);
        try { return _inner ??= await negotiate(ct); }
        finally { _gate.Release(); }
    }

    public void Dispose() { _inner?.Dispose(); _gate.Dispose(); }
}
