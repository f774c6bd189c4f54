/*
 * The signed delivery index of a release: which pack holds each block, at what offset, and how it
 * is encoded ("raw" or "br"). Verify ties the index to one verified release by ID and fingerprint
 * and requires every manifest block to be listed inside its pack's bounds.
 */
using System.Security.Cryptography;
using Parasites.PatchCore.Distribution.Verified;

namespace Parasites.PatchCore.Distribution;

public sealed record DeliveryPack(string Sha256, long Length);
public sealed record DeliveryBlock(string Sha256, int Length, int Pack, long Offset, int EncodedLength, string EncodedSha256, string Encoding);
public sealed record DeliveryIndexDocument(int Schema, string Kind, string ReleaseId, string ReleaseFingerprint, DeliveryPack[] Packs, DeliveryBlock[] Blocks)
{
    public const string DocumentKind = "parasites-delivery-index-v1";
}

public static class DeliveryFormat
{
    public const int MaxEnvelope = 64 * 1024 * 1024;
    public const long MaxPackBytes = 64L * 1024 * 1024;
    /// <summary>Where a pack lives in a release repository or on the download origin's storage.</summary>
    public static string PackObjectKey(string hash) => ManifestValidator.IsHash(hash) ? "packs/" + hash[..2] + "/" + hash + ".bin" : throw new InvalidDataException("Invalid pack hash.");
    public static byte[] Sign(DeliveryIndexDocument index, string keyId, ECDsa key) => SignedEnvelope.Sign(index, keyId, key, MaxEnvelope);
}

public sealed class VerifiedDeliveryIndex
{
    private VerifiedDeliveryIndex(byte[] envelope, DeliveryIndexDocument document)
    {
        Envelope = envelope; ReleaseId = document.ReleaseId; Packs = document.Packs;
        Blocks = document.Blocks.ToDictionary(b => b.Sha256, StringComparer.Ordinal);
    }
    public byte[] Envelope { get; }
    public string ReleaseId { get; }
    public DeliveryPack[] Packs { get; }
    public IReadOnlyDictionary<string, DeliveryBlock> Blocks { get; }

    public static VerifiedDeliveryIndex Verify(byte[] envelope, VerifiedRelease release, IReadOnlyDictionary<string, byte[]> trust)
    {
        var copy = envelope.ToArray();
        var d = SignedEnvelope.Open<DeliveryIndexDocument>(copy, trust, DeliveryFormat.MaxEnvelope);
        if (d.Schema != 1 || d.Kind != DeliveryIndexDocument.DocumentKind || d.ReleaseId != release.Manifest.ReleaseId || d.ReleaseFingerprint != release.Fingerprint ||
            d.Packs is null || d.Blocks is null || d.Packs.Any(p => p is null || !ManifestValidator.IsHash(p.Sha256) || p.Length is <= 0 or > DeliveryFormat.MaxPackBytes))
            throw new InvalidDataException("Delivery index does not belong to this release.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in d.Blocks)
            if (b is null || !seen.Add(b.Sha256) || !ManifestValidator.IsHash(b.Sha256) || !ManifestValidator.IsHash(b.EncodedSha256) || b.Encoding is not ("raw" or "br") ||
                b.Length is <= 0 or > ManifestValidator.MaxBlockBytes || b.EncodedLength is <= 0 or > ManifestValidator.MaxBlockBytes + 64 * 1024 ||
                b.Pack < 0 || b.Pack >= d.Packs.Length || b.Offset < 0 || b.Offset > d.Packs[b.Pack].Length - b.EncodedLength)
                throw new InvalidDataException("Invalid delivery block.");
        if (release.Manifest.Files.SelectMany(f => f.Blocks).Any(b => !seen.Contains(b.Sha256)))
            throw new InvalidDataException("Delivery index does not cover the release.");
        return new VerifiedDeliveryIndex(copy, d);
    }
}
