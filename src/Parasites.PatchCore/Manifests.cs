/*
 * The signed release manifest, its validation rules and the JSON settings every signed or state
 * document shares. A release's fingerprint is the SHA-256 of its exact signed envelope, so a
 * catalog entry, a journal and an installed version all name one envelope.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Parasites.PatchCore.Distribution.Verified;
using Parasites.PatchCore.Installation;

namespace Parasites.PatchCore;

public sealed record ReleaseFile(string Path, long Length, string Sha256, Block[] Blocks);

public sealed record ReleaseManifest(int Schema, string Kind, string Product, string ReleaseId, string Version, string Channel,
    long Sequence, string? LaunchFile, ReleaseFile[] Files)
{
    public const string DocumentKind = "parasites-release-manifest-v1";
}

public sealed record VerificationResult(string[] DamagedFiles, long CheckedBytes, bool Authoritative);

public sealed class VerifiedRelease
{
    public const int MaxEnvelope = 24 * 1024 * 1024;
    private VerifiedRelease(byte[] envelope, ReleaseManifest manifest) { Envelope = envelope; Manifest = manifest; Fingerprint = BlockStore.Hash(envelope); }
    public byte[] Envelope { get; }
    public ReleaseManifest Manifest { get; }
    public string Fingerprint { get; }

    public static byte[] Sign(ReleaseManifest manifest, string keyId, ECDsa key) { ManifestValidator.Validate(manifest); return SignedEnvelope.Sign(manifest, keyId, key, MaxEnvelope); }

    public static VerifiedRelease Verify(byte[] envelope, IReadOnlyDictionary<string, byte[]> trust)
    {
        var copy = envelope.ToArray();
        var manifest = SignedEnvelope.Open<ReleaseManifest>(copy, trust, MaxEnvelope);
        ManifestValidator.Validate(manifest);
        return new VerifiedRelease(copy, manifest);
    }
}

public static class ManifestValidator
{
    public const int MaxBlockBytes = 1024 * 1024;
    /// <summary>A lowercase hex SHA-256.</summary>
    public static bool IsHash(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>Release, news and key IDs: 1 to 128 ASCII letters, digits, dots, dashes or underscores, starting with a letter or digit.</summary>
    public static bool IsReleaseId(string? value) => value is { Length: > 0 and <= 128 } && char.IsAsciiLetterOrDigit(value[0])
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_');

    public static void Validate(ReleaseManifest m)
    {
        if (m.Schema != 1 || m.Kind != ReleaseManifest.DocumentKind || m.Product != "the-parasites" || !IsReleaseId(m.ReleaseId) ||
            m.Channel is not ("stable" or "beta") || m.Sequence < 1 || m.Files is null || m.Files.Length > 100_000)
            throw new InvalidDataException("Invalid release manifest.");
        Distribution.CatalogFormat.Text(m.Version, 100);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files)
        {
            if (f is null || f.Blocks is null || !paths.Add(f.Path ?? "") || !IsHash(f.Sha256) || f.Length < 0) throw new InvalidDataException("Invalid manifest file.");
            SafePaths.ValidateRelative(f.Path!);
            if (f.Blocks.Any(b => b is null || !IsHash(b.Sha256) || b.Length is <= 0 or > MaxBlockBytes) || f.Blocks.Sum(b => (long)b.Length) != f.Length)
                throw new InvalidDataException("Invalid manifest blocks.");
        }
        if (m.LaunchFile is not null && !paths.Contains(m.LaunchFile)) throw new InvalidDataException("Launch file is not part of the release.");
    }
}

public static class ManifestJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        AllowDuplicateProperties = false,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Refuses an empty or oversized document and anything that is not well-formed JSON within 64 levels.</summary>
    public static void CheckJson(ReadOnlySpan<byte> bytes, int limit)
    {
        if (bytes.Length == 0 || bytes.Length > limit) throw new InvalidDataException("JSON size limit.");
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 64 });
        try { while (reader.Read()) { } }
        catch (JsonException) { throw new InvalidDataException("Malformed JSON."); }
    }
}
