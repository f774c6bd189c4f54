/*
 * Counts and times a block transfer: requests, retries, errors and bytes, and the time spent in
 * each stage (grant, headers, body, decode, queue, cache store, pacing, retry delay). Counters are
 * updated from parallel ranges with Interlocked; Snapshot copies them for progress reports.
 */
using System.Diagnostics;
using System.Net.Http.Headers;

namespace Parasites.PatchCore.Diagnostics;

public enum TransferCount { Requests, Retries, TransportErrors, IntegrityErrors, NetworkBytes, StoredBytes, StoredBlocks }
public enum TransferTiming { Grant, Headers, BodyRead, Decode, QueueWait, CacheStore, RateLimit, RetryDelay }

public sealed record TransferDiagnostic(int ParallelRanges, int RangeBytes, long BytesPerSecond, TimeSpan Elapsed, int? LastStatus,
    IReadOnlyDictionary<TransferCount, long> Counts, IReadOnlyDictionary<TransferTiming, TimeSpan> Timings);

public sealed class TransferMeasurement(int parallelRanges, int rangeBytes)
{
    private readonly long[] _counts = new long[Enum.GetValues<TransferCount>().Length];
    private readonly long[] _ticks = new long[Enum.GetValues<TransferTiming>().Length];
    private long _started, _stopped, _bytesPerSecond;
    private int _lastStatus;

    public void Start(long bytesPerSecond) { Interlocked.Exchange(ref _bytesPerSecond, bytesPerSecond); Interlocked.Exchange(ref _started, Stopwatch.GetTimestamp()); Interlocked.Exchange(ref _stopped, 0); }
    public void Stop() => Interlocked.Exchange(ref _stopped, Stopwatch.GetTimestamp());
    public void Count(TransferCount count, long amount = 1) => Interlocked.Add(ref _counts[(int)count], amount);
    public void Time(TransferTiming timing, long startTimestamp) => Interlocked.Add(ref _ticks[(int)timing], Stopwatch.GetTimestamp() - startTimestamp);
    public void Response(int status, HttpResponseHeaders headers) => Interlocked.Exchange(ref _lastStatus, status);

    public TransferDiagnostic Snapshot()
    {
        long started = Interlocked.Read(ref _started), stopped = Interlocked.Read(ref _stopped);
        var elapsed = started == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(started, stopped == 0 ? Stopwatch.GetTimestamp() : stopped);
        return new(parallelRanges, rangeBytes, Interlocked.Read(ref _bytesPerSecond), elapsed, _lastStatus == 0 ? null : _lastStatus,
            Enum.GetValues<TransferCount>().ToDictionary(c => c, c => Interlocked.Read(ref _counts[(int)c])),
            Enum.GetValues<TransferTiming>().ToDictionary(t => t, t => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _ticks[(int)t]))));
    }
}
