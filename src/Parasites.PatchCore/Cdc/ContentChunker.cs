/*
 * Content-defined chunking with a gear rolling hash: a cut falls where the hash's top bits are
 * zero, never before MinSize and always by MaxSize, so equal content yields equal blocks whatever
 * precedes it. Release blocks are cut the same way, which lets a local game folder be matched
 * block by block. The gear table comes from a fixed SplitMix64 seed, so every build cuts alike.
 */
namespace Parasites.PatchCore.Cdc;

public sealed class ContentChunker
{
    public const int MinSize = 64 * 1024, MaxSize = 1024 * 1024;
    private const ulong Mask = 0xFFFFC00000000000UL; // 18 bits: about 256 KiB between cuts past the minimum.
    private static readonly ulong[] Gear = CreateGear();

    private static ulong[] CreateGear()
    {
        var table = new ulong[256]; ulong state = 0x5041524153495445UL;
        for (int i = 0; i < table.Length; i++)
        {
            ulong z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            table[i] = z ^ (z >> 31);
        }
        return table;
    }

    /// <summary>Length of the first chunk of data; data shorter than MaxSize is one chunk only when final.</summary>
    public static int Cut(ReadOnlySpan<byte> data)
    {
        if (data.Length <= MinSize) return data.Length;
        int end = Math.Min(data.Length, MaxSize); ulong hash = 0;
        for (int i = MinSize; i < end; i++)
        {
            hash = (hash << 1) + Gear[data[i]];
            if ((hash & Mask) == 0) return i + 1;
        }
        return end;
    }

    /// <summary>Calls chunk with each block's bytes and offset in stream order.</summary>
    public async Task ScanAsync(Stream stream, Func<ReadOnlyMemory<byte>, long, CancellationToken, ValueTask> chunk, CancellationToken ct)
    {
        var buffer = new byte[2 * MaxSize]; int filled = 0; long offset = 0; bool end = false;
        while (true)
        {
            while (!end && filled < buffer.Length)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(filled), ct);
                if (read == 0) end = true; else filled += read;
            }
            int start = 0;
            while (filled - start >= MaxSize || (end && filled > start))
            {
                int length = Cut(buffer.AsSpan(start, filled - start));
                await chunk(buffer.AsMemory(start, length), offset, ct);
                start += length; offset += length;
            }
            if (end) return;
            Buffer.BlockCopy(buffer, start, buffer, 0, filled - start); filled -= start;
        }
    }
}
