/*
 * Figures the install engine plans and reports with: the free space an install needs, the
 * shortage error, and a smoothed transfer rate.
 */
namespace Parasites.PatchCore.Commands;

/// <summary>
/// The work volume must hold the files still to be written, the saves to copy and the reserve,
/// plus the downloaded blocks when the cache shares that volume.
/// </summary>
public sealed record InstallSpacePlan(long? PlannedNetworkBytes, long WorkBytes, long MissingBytes, long ReserveBytes, long SaveCopyBytes,
    long AvailableWorkBytes, long LogicalBytes, bool SeparateCacheVolume, long AvailableCacheBytes, string? CacheVolume)
{
    public long RequiredFreeBytes => checked(WorkBytes + SaveCopyBytes + ReserveBytes + (SeparateCacheVolume ? 0 : MissingBytes));
}

public sealed class InsufficientSpaceException(long required, long available, string path, bool cache = false)
    : IOException($"Not enough free space on the {(cache ? "download cache" : "installation")} volume: {required} bytes needed, {available} available ({path}).")
{
    public long RequiredBytes { get; } = required;
    public long AvailableBytes { get; } = available;
    public bool CacheVolume { get; } = cache;
}

/// <summary>Bytes per second over the samples of roughly the last two seconds; null until two samples exist.</summary>
public sealed class TransferRate
{
    private readonly Queue<(long Bytes, TimeSpan At)> _samples = new();
    public double? Sample(long bytes, TimeSpan elapsed)
    {
        _samples.Enqueue((bytes, elapsed));
        while (_samples.Count > 2 && elapsed - _samples.Peek().At > TimeSpan.FromSeconds(2)) _samples.Dequeue();
        var first = _samples.Peek(); var seconds = (elapsed - first.At).TotalSeconds;
        return seconds <= 0 ? null : (bytes - first.Bytes) / seconds;
    }
}
