/*
 * Downloads release blocks by HTTP byte range from packed files named in a verified delivery
 * index, checks each block against its hashes and hands it to a caller-supplied store. Plan groups
 * the requested blocks into contiguous ranges. FetchPlannedAsync then fetches those ranges in
 * parallel and passes the decoded blocks through a bounded channel to one writer task, while
 * FetchAsync fetches a single block. Both fetch paths and Plan share the _operation semaphore, so
 * only one runs at a time. Bearer tokens come from a grant delegate whose refreshes are serialized
 * and versioned, and a shared meter paces body reads to an optional byte rate.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using Parasites.PatchCore.Distribution;

namespace Parasites.PatchCore.Installation;

public sealed class PackedHttpBlockSource : IPlannedBlockSource
{
    /// <summary>
    /// Every request in every range goes through this one client, which is disposed with the
    /// source.
    /// </summary>
    private readonly HttpClient _client;
    private readonly Uri _origin;
    private readonly VerifiedDeliveryIndex _delivery;
    /// <summary>
    /// Grant delegate; the bool asks it for a fresh token after the gateway has rejected the
    /// current one.
    /// </summary>
    private readonly Func<bool, CancellationToken, ValueTask<string>> _grant;
    /// <summary>
    /// Held by Plan, FetchPlannedAsync and FetchAsync, so planning can never replace _plan while a
    /// download is consuming it.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    private readonly SemaphoreSlim _grantGate = new(1, 1);
    private readonly int _parallelRanges;
    private readonly int _rangeBytes;
    private readonly Diagnostics.TransferMeasurement _measurement;
    /// <summary>
    /// Bumped whenever a forced refresh happens or the delegate returns a different token, so a
    /// range can tell whether its rejected token has already been replaced.
    /// </summary>
    private int _grantRevision;
    private string? _lastGrant;
    /// <summary>
    /// One array per HTTP request, each holding blocks contiguous in the same pack;
    /// FetchPlannedAsync consumes and clears it.
    /// </summary>
    private DeliveryBlock[][]? _plan;
    private long _networkBytes;
    private long _requests;
    public Diagnostics.TransferDiagnostic TransferDiagnostics
        => _measurement.Snapshot();
    public bool IsNetwork => true;
    public long NetworkBytesRead => Interlocked.Read(ref _networkBytes);
    public long RequestsSent => Interlocked.Read(ref _requests);
    public int PlannedRequests => _plan?.Length ?? 0;
    /// <summary>
    /// Sums encoded lengths, which is what crosses the wire; it is null until Plan runs and again
    /// once a fetch has taken the plan.
    /// </summary>
    public long? PlannedNetworkBytes
        => _plan is null ? null : _plan.Sum(range => range.Sum(b => b.EncodedLength));

    public PackedHttpBlockSource(
        Uri origin,
        VerifiedDeliveryIndex delivery,
        Func<bool, CancellationToken, ValueTask<string>> grant,
        HttpMessageHandler? handler = null,
        int parallelRanges = 4,
        int rangeBytes = 8 * 1024 * 1024)
    {
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps
            || origin.UserInfo.Length != 0 || origin.Query.Length != 0
            || origin.Fragment.Length != 0 || !origin.AbsolutePath.EndsWith('/'))
            throw new ArgumentException("A configured HTTPS download origin ending in / is required.", nameof(origin));
        ArgumentNullException.ThrowIfNull(delivery);
        ArgumentNullException.ThrowIfNull(grant);
        if (parallelRanges is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(parallelRanges));
        _parallelRanges = parallelRanges;
        if (rangeBytes is < 1024 * 1024 or > 8 * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(rangeBytes));
        _rangeBytes = rangeBytes;
        _measurement = new(parallelRanges, rangeBytes);
        _origin = origin;
        _delivery = delivery;
        _grant = grant;
        // With redirects off, a 3xx reaches ValidateResponse and fails as not 206, and without
        // automatic decompression the body is the exact pack bytes that are hashed. These settings
        // apply only when no handler is passed in.
        _client = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(15)
        })
        {
            // No overall timeout, because header waits and each body read get their own 60-second
            // linked cancellation instead.
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public void Plan(IReadOnlyList<Block> missing)
    {
        ArgumentNullException.ThrowIfNull(missing);
        // Wait(0) fails at once instead of blocking while a download holds the semaphore.
        if (!_operation.Wait(0))
            throw new InvalidOperationException("A download is already running.");
        try
        {
            // Duplicate hashes keep their first entry. A block missing from the index makes
            // RequireBlock throw, which aborts the whole plan and leaves any earlier _plan in
            // place.
            var unique = new Dictionary<string, DeliveryBlock>(StringComparer.Ordinal);
            foreach (var block in missing)
                unique.TryAdd(block.Sha256, RequireBlock(block));
            var groups = new List<DeliveryBlock[]>();
            var current = new List<DeliveryBlock>();
            long encoded = 0, plaintext = 0;
            // Sorting by pack and offset puts neighbouring blocks next to each other so they can
            // share a range.
            foreach (var block in unique.Values.OrderBy(b => b.Pack).ThenBy(b => b.Offset))
            {
                // A new group starts on a pack change, a gap, an encoded or plaintext size over
                // the limit, or 128 blocks. For example, offsets 0 (length 100) and 100 join, but
                // a block at 200 then starts a new group because 100+50 is not 200. An oversized
                // single block still gets its own group, because these checks run only when the
                // group is non-empty.
                if (current.Count is not 0
                    && (current[^1].Pack != block.Pack
                        || current[^1].Offset + current[^1].EncodedLength != block.Offset
                        || encoded + block.EncodedLength > _rangeBytes
                        || plaintext + block.Length > Math.Min(_rangeBytes, 8 * 1024 * 1024)
                        || current.Count == 128))
                {
                    groups.Add(current.ToArray()); current.Clear(); encoded = plaintext = 0;
                }
                current.Add(block); encoded += block.EncodedLength; plaintext += block.Length;
            }
            if (current.Count is not 0) groups.Add(current.ToArray());
            _plan = groups.ToArray();
        }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// Runs the planned ranges as producers feeding a single consumer that calls store, so stores
    /// never overlap even though ranges download in parallel.
    /// </summary>
    public async ValueTask FetchPlannedAsync(
        Func<Block, byte[], CancellationToken, ValueTask> store,
        long bytesPerSecond,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (bytesPerSecond < 0)
            throw new ArgumentOutOfRangeException(nameof(bytesPerSecond));
        await _operation.WaitAsync(ct);
        try
        {
            var plan = _plan ?? throw new InvalidOperationException("Plan the missing blocks before downloading.");
            // Cleared up front, so a second call without a new Plan fails even if this download
            // throws.
            _plan = null;
            _measurement.Start(bytesPerSecond);
            using var meter = new TransferMeter(this, bytesPerSecond);
            // Cancelling stop lets either side abort the other without cancelling the caller's
            // token.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Capacity 8 makes fetchers wait in Publish once eight decoded blocks are waiting for
            // store, which bounds the memory held.
            var ready = System.Threading.Channels.Channel.CreateBounded<(Block, byte[])>(
                new System.Threading.Channels.BoundedChannelOptions(8)
                {
                    SingleReader = true,
                    FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
                });
            // Consumer: reads with the caller's token rather than stop, so after a fetch failure
            // it still ends once TryComplete closes the channel. A store failure cancels stop to
            // halt the fetchers.
            async Task WriteAsync()
            {
                try
                {
                    await foreach (var (block, bytes) in ready.Reader.ReadAllAsync(ct))
                    {
                        ct.ThrowIfCancellationRequested();
                        var start = Stopwatch.GetTimestamp();
                        try
                        {
                            await store(block, bytes, ct);
                            _measurement.Count(Diagnostics.TransferCount.StoredBytes, bytes.Length);
                            _measurement.Count(Diagnostics.TransferCount.StoredBlocks);
                        }
                        finally
                        {
                            _measurement.Time(Diagnostics.TransferTiming.CacheStore, start);
                        }
                    }
                }
                catch { stop.Cancel(); throw; }
            }
            // Passed to FetchRangeAsync as its store. The token is the per-item one from
            // Parallel.ForEachAsync, which stop cancels, so a fetcher blocked on a full channel is
            // freed if the writer fails.
            async ValueTask Publish(Block block, byte[] bytes, CancellationToken cancel)
            {
                var queued = Stopwatch.GetTimestamp();
                try { await ready.Writer.WriteAsync((block, bytes), cancel); }
                finally { _measurement.Time(Diagnostics.TransferTiming.QueueWait, queued); }
            }
            async Task FetchAllAsync()
            {
                try
                {
                    await Parallel.ForEachAsync(plan, new ParallelOptions
                    {
                        MaxDegreeOfParallelism = _parallelRanges,
                        CancellationToken = stop.Token
                    }, async (range, token) =>
                        await FetchRangeAsync(range, Publish, meter, token));
                }
                catch { stop.Cancel(); throw; }
                finally { ready.Writer.TryComplete(); }
            }
            await Task.WhenAll(FetchAllAsync(), WriteAsync());
        }
        finally
        {
            _measurement.Stop();
            _operation.Release();
        }
    }


    /// <summary>
    /// Fetches one block outside any plan, with no rate limit. The block is validated before the
    /// lock is taken, so a bad request fails even while another download runs.
    /// </summary>
    public async ValueTask<byte[]> FetchAsync(Block block, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var item = RequireBlock(block);
        await _operation.WaitAsync(ct);
        try
        {
            _measurement.Start(bytesPerSecond: 0);
            byte[]? result = null;
            using var meter = new TransferMeter(this, 0);
            // The callback only captures the verified bytes; FetchRangeAsync returns normally only
            // after every block in its array has been stored.
            await FetchRangeAsync([item], (_, bytes, _) => { result = bytes; return ValueTask.CompletedTask; }, meter, ct);
            return result ?? throw new InvalidDataException("Missing verified block.");
        }
        finally
        {
            _measurement.Stop();
            _operation.Release();
        }
    }

    /// <summary>
    /// Accepts only a well-formed hash with a length from 1 byte to 1 MiB that is in the delivery
    /// index with the same length. It returns the index entry, which carries the pack, offset and
    /// encoding.
    /// </summary>
    private DeliveryBlock RequireBlock(Block block)
    {
        if (!ManifestValidator.IsHash(block.Sha256) || block.Length is <= 0 or > ManifestValidator.MaxBlockBytes
            || !_delivery.Blocks.TryGetValue(block.Sha256, out var item)
            || item.Length != block.Length)
            throw new InvalidDataException("Requested block is outside the verified delivery index.");
        return item;
    }

    /// <summary>
    /// Fetches one contiguous range with up to three attempts, storing each block as soon as it
    /// verifies. On retry the range restarts at the first unstored block while end stays fixed: for
    /// blocks at 1000 (length 200) and 1200 (length 300), the first request is 1000-1499, and after
    /// an interruption past the first block it is 1200-1499.
    /// </summary>
    private async ValueTask FetchRangeAsync(
        DeliveryBlock[] blocks,
        Func<Block, byte[], CancellationToken, ValueTask> store,
        TransferMeter meter,
        CancellationToken ct)
    {
        var pack = _delivery.Packs[blocks[0].Pack];
        long start = blocks[0].Offset, end = blocks[^1].Offset + blocks[^1].EncodedLength - 1;
        int next = 0;
        bool refreshed = false, forceRefresh = false;
        var retryDelay = TimeSpan.Zero;
        Exception? lastFailure = null;
        int grantRevision = -1;
        bool sent = false;

        for (var attempt = 0; attempt < 3 && next < blocks.Length; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // A retry forced by a 401 goes straight to a new token without waiting.
            if (attempt > 0 && !forceRefresh)
                await WaitForRetryAsync(attempt, retryDelay, ct);
            retryDelay = TimeSpan.Zero;
            start = blocks[next].Offset;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            using var request = new HttpRequestMessage(HttpMethod.Get,
                new Uri(_origin, $"releases/{Uri.EscapeDataString(_delivery.ReleaseId)}/packs/{pack.Sha256}.bin"));
            // Passing the revision this range last used lets GetGrantAsync reuse a token another
            // range has already refreshed.
            var (token, revision) = await GetGrantAsync(forceRefresh, grantRevision, timeout.Token);
            grantRevision = revision;
            forceRefresh = false;
            if (string.IsNullOrWhiteSpace(token)) throw new DownloadNotAuthorizedException();
            request.Headers.Authorization = new("Bearer", token);
            request.Headers.Range = new(start, end);
            request.Headers.AcceptEncoding.ParseAdd("identity");
            HttpResponseMessage response;
            try
            {
                // Every request after this range's first counts as a retry, including the one
                // after a token refresh.
                if (sent) _measurement.Count(Diagnostics.TransferCount.Retries);
                sent = true;
                _measurement.Count(Diagnostics.TransferCount.Requests);
                Interlocked.Increment(ref _requests);
                var started = Stopwatch.GetTimestamp();
                try { response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token); }
                finally { _measurement.Time(Diagnostics.TransferTiming.Headers, started); }
            }
            catch (Exception error) when (IsTransient(error, ct))
            {
                _measurement.Count(Diagnostics.TransferCount.TransportErrors);
                lastFailure = error;
                continue;
            }
            using (response)
            {
                _measurement.Response((int)response.StatusCode, response.Headers);
            // Headers have arrived, so the 60-second limit is lifted; body reads are timed per
            // read in TransferMeter.
            timeout.CancelAfter(Timeout.InfiniteTimeSpan);
            // The first 401 for a range forces a token refresh and repeats the attempt without
            // using it up. A second 401, or any 403, is final.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !refreshed)
            {
                refreshed = true; forceRefresh = true; attempt--; continue;
            }
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new DownloadNotAuthorizedException();
            if (response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                || (int)response.StatusCode >= 500)
            {
                // The header-derived delay is waited before the next attempt or, if attempts run
                // out, just before the final exception.
                retryDelay = DownloadRetryPolicy.RetryAfter(response.Headers);
                lastFailure = new IOException("Pack gateway is temporarily unavailable.");
                continue;
            }
            // A malformed range response is counted and rethrown, never retried.
            try { ValidateResponse(response, start, end, pack.Length); }
            catch (InvalidDataException) { _measurement.Count(Diagnostics.TransferCount.IntegrityErrors); throw; }
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            bool interrupted = false;
            while (next < blocks.Length)
            {
                ct.ThrowIfCancellationRequested();
                var item = blocks[next];
                var encoded = new byte[item.EncodedLength];
                try
                {
                    await meter.ReadExactlyAsync(stream, encoded, ct);
                    // After the last block, one more read must hit end of stream, so a body longer
                    // than requested is rejected.
                    if (next == blocks.Length - 1 && await meter.ReadAsync(stream, new byte[1], ct) != 0)
                        throw new InvalidDataException("Pack range response is longer than requested.");
                }
                catch (InvalidDataException) { _measurement.Count(Diagnostics.TransferCount.IntegrityErrors); throw; }
                catch (Exception error) when (IsTransient(error, ct))
                {
                    _measurement.Count(Diagnostics.TransferCount.TransportErrors);
                    lastFailure = error;
                    interrupted = true;
                    break;
                }
                var decodeStarted = Stopwatch.GetTimestamp();
                byte[] bytes;
                try { bytes = Decode(item, encoded); }
                catch (InvalidDataException) { _measurement.Count(Diagnostics.TransferCount.IntegrityErrors); throw; }
                finally { _measurement.Time(Diagnostics.TransferTiming.Decode, decodeStarted); }
                // A store failure propagates without retry, and next advances only after the block
                // is stored.
                await store(new Block(item.Sha256, item.Length), bytes, ct);
                next++;
            }
            // Only an interrupted body falls through to another attempt; finishing every block
            // returns.
            if (!interrupted) return;
            }
        }
        // Reached when three attempts fail; a server-requested delay from the last attempt is
        // still waited out before throwing.
        ct.ThrowIfCancellationRequested();
        if (retryDelay > TimeSpan.Zero)
            await WaitForRetryAsync(0, retryDelay, ct);
        throw new DownloadInterruptedException("Pack download interrupted; verified blocks remain cached.", lastFailure);
    }

    private async Task WaitForRetryAsync(int attempt, TimeSpan delay, CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        try { await DownloadRetryPolicy.WaitAsync(attempt, delay, ct); }
        finally { _measurement.Time(Diagnostics.TransferTiming.RetryDelay, started); }
    }

    /// <summary>
    /// Requires a 206 with only identity encoding and a bytes Content-Range exactly start-end of
    /// the full pack length. A Content-Length, if present, must equal the span: for 1000-1499 that
    /// is 500.
    /// </summary>
    private static void ValidateResponse(HttpResponseMessage response, long start, long end, long packLength)
    {
        var length = response.Content.Headers.ContentRange;
        if (response.StatusCode != HttpStatusCode.PartialContent
            || response.Content.Headers.ContentEncoding.Any(value => !string.Equals(value, "identity", StringComparison.OrdinalIgnoreCase))
            || length is null || length.Unit != "bytes"
            || length.From != start || length.To != end || length.Length != packLength
            || response.Content.Headers.ContentLength is long contentLength && contentLength != end - start + 1)
            throw new InvalidDataException("Pack gateway returned an invalid range response.");
    }

    /// <summary>
    /// Checks the encoded hash before decoding so unverified data never reaches Brotli. Then it
    /// checks the length and the plaintext hash; for "raw" the encoded bytes themselves must have
    /// the block's length.
    /// </summary>
    private static byte[] Decode(DeliveryBlock block, byte[] encoded)
    {
        if (BlockStore.Hash(encoded) != block.EncodedSha256)
            throw new InvalidDataException("Encoded block failed verification.");
        byte[] bytes;
        if (block.Encoding == "raw") bytes = encoded;
        else if (block.Encoding == "br")
        {
            bytes = new byte[block.Length];
            using var decoder = new BrotliDecoder();
            // Decompression must finish, use every input byte and fill exactly block.Length bytes,
            // so truncated or padded data is rejected.
            if (decoder.Decompress(encoded, bytes, out var consumed, out var written)
                != OperationStatus.Done
                || consumed != encoded.Length || written != bytes.Length)
                throw new InvalidDataException("Compressed block has invalid bounds or trailing data.");
        }
        else throw new InvalidDataException("Unsupported block encoding.");
        if (bytes.Length != block.Length || BlockStore.Hash(bytes) != block.Sha256)
            throw new InvalidDataException("Decoded block failed verification.");
        return bytes;
    }

    /// <summary>
    /// Once the caller's token is cancelled nothing counts as transient, so cancellation
    /// propagates. Before that, an OperationCanceledException from an internal 60-second timeout is
    /// retried. DownloadNotAuthorizedException is excluded even though it passes as an IOException
    /// here.
    /// </summary>
    private static bool IsTransient(Exception error, CancellationToken ct)
        => !ct.IsCancellationRequested
            && (error is HttpRequestException or OperationCanceledException
                or (IOException and not DownloadNotAuthorizedException));

    /// <summary>
    /// One instance covers all ranges of a download, so the byte-rate limit is shared across the
    /// parallel requests.
    /// </summary>
    private sealed class TransferMeter : IDisposable
    {
        private readonly PackedHttpBlockSource _owner;
        private readonly long _bytesPerSecond;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Used only when limited, so the pacing check and the read it allows happen one at a time
        /// across ranges.
        /// </summary>
        private readonly SemaphoreSlim _limitedRead = new(1, 1);
        private long _read;

        public TransferMeter(PackedHttpBlockSource owner, long bytesPerSecond)
        {
            _owner = owner; _bytesPerSecond = bytesPerSecond;
        }

        public void Dispose() => _limitedRead.Dispose();

        public async ValueTask<int> ReadAsync(Stream stream, Memory<byte> buffer, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var limitStart = Stopwatch.GetTimestamp();
            bool limited = _bytesPerSecond > 0;
            if (limited)
            {
                try { await _limitedRead.WaitAsync(ct); }
                catch { _owner._measurement.Time(Diagnostics.TransferTiming.RateLimit, limitStart); throw; }
            }
            try
            {
                if (limited)
                {
                    try
                    {
                        // Waits until elapsed time reaches total bytes read divided by the rate.
                        // At 1,000,000 B/s, 3,000,000 bytes read after 2.5 s gives a due time of 3
                        // s, slept in steps of at most 0.2 s.
                        var dueSeconds = (double)_read / _bytesPerSecond;
                        while (dueSeconds > _clock.Elapsed.TotalSeconds)
                            await Task.Delay(TimeSpan.FromSeconds(Math.Min(
                                0.2, dueSeconds - _clock.Elapsed.TotalSeconds)), ct);
                    }
                    finally { _owner._measurement.Time(Diagnostics.TransferTiming.RateLimit, limitStart); }
                }
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(60));
                var read = Stopwatch.GetTimestamp();
                int count;
                // Capping each read at 64 KiB keeps the pacing fine-grained, and the linked token
                // limits a stalled read to 60 seconds.
                try { count = await stream.ReadAsync(buffer[..Math.Min(buffer.Length, 64 * 1024)], timeout.Token); }
                finally { _owner._measurement.Time(Diagnostics.TransferTiming.BodyRead, read); }
                Interlocked.Add(ref _owner._networkBytes, count);
                _owner._measurement.Count(Diagnostics.TransferCount.NetworkBytes, count);
                Interlocked.Add(ref _read, count);
                return count;
            }
            finally { if (limited) _limitedRead.Release(); }
        }

        /// <summary>
        /// A zero-byte read before the buffer fills means the body ended early; the resulting
        /// EndOfStreamException is treated as transient.
        /// </summary>
        public async ValueTask ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken ct)
        {
            while (!buffer.IsEmpty)
            {
                int count = await ReadAsync(stream, buffer, ct);
                if (count is 0) throw new EndOfStreamException("Interrupted pack range.");
                buffer = buffer[count..];
            }
        }
    }

    /// <summary>
    /// Serializes grant requests. Non-forced calls always ask the delegate. A forced call whose
    /// rejected revision is no longer current returns the cached token: if two ranges hold revision
    /// 3 and both get 401, the first refreshes to revision 4, and the second, passing 3, reuses
    /// that token.
    /// </summary>
    private async ValueTask<(string Token, int Revision)> GetGrantAsync(
        bool force,
        int rejectedRevision,
        CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        try { await _grantGate.WaitAsync(ct); }
        catch { _measurement.Time(Diagnostics.TransferTiming.Grant, started); throw; }
        try
        {
            if (force && rejectedRevision != _grantRevision && _lastGrant is not null)
                return (_lastGrant, _grantRevision);
            var grant = await _grant(force, ct);
            if (force || grant != _lastGrant) _grantRevision++;
            _lastGrant = grant;
            return (grant, _grantRevision);
        }
        finally
        {
            _grantGate.Release();
            _measurement.Time(Diagnostics.TransferTiming.Grant, started);
        }
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was given, including one supplied by the
    /// caller.
    /// </summary>
    public void Dispose()
    {
        _client.Dispose();
        _operation.Dispose();
        _grantGate.Dispose();
    }
}
