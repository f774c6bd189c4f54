/*
 * Records the launcher manifest's release details and its file list, each file with a byte length
 * and a SHA-256 hash. LauncherUpdateFormat signs and verifies launcher manifests in the shared
 * signed envelope. Verify refuses a manifest signed by any key outside the trusted set, and one
 * whose files, entry point or runtime folder are not safe relative paths inside the package.
 */
using System.Security.Cryptography;
using Parasites.PatchCore.Distribution.Verified;
using Parasites.PatchCore.Installation;

namespace Parasites.PatchCore.SelfUpdate;

/// <summary>Signed launcher-origin manifest for the persistent launcher package.</summary>
public sealed record LauncherUpdateManifest(int Schema,string Kind,string Product,string ReleaseId,string Version,long Sequence,string EntryPoint,string RuntimeDirectory,LauncherUpdateFile[] Files);
public sealed record LauncherUpdateFile(string Path,long Length,string Sha256);

public static class LauncherUpdateFormat
{
    public const int MaxEnvelope = 3 * 1024 * 1024;
    public static byte[] Sign(LauncherUpdateManifest manifest, string keyId, ECDsa key) { Validate(manifest); return SignedEnvelope.Sign(manifest, keyId, key, MaxEnvelope); }
    public static LauncherUpdateManifest Verify(byte[] envelope, IReadOnlyDictionary<string, byte[]> trust)
    { var manifest = SignedEnvelope.Open<LauncherUpdateManifest>(envelope, trust, MaxEnvelope); Validate(manifest); return manifest; }

    static void Validate(LauncherUpdateManifest m)
    {
        if (m.Schema != 1 || m.Kind != "parasites-launcher-manifest-v1" || m.Product != "the-parasites-launcher" || !ManifestValidator.IsReleaseId(m.ReleaseId) ||
            m.Sequence < 1 || string.IsNullOrWhiteSpace(m.Version) || m.Version.Length > 100 || m.Files is null || m.Files.Length is 0 or > 4096)
            throw new InvalidDataException("Invalid launcher manifest.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files)
        {
            if (f is null || !paths.Add(f.Path ?? "") || f.Length < 0 || !ManifestValidator.IsHash(f.Sha256) || f.Path!.Equals("launcher-manifest.signed.json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid launcher file.");
            SafePaths.ValidateRelative(f.Path);
        }
        if (!paths.Contains(m.EntryPoint ?? "")) throw new InvalidDataException("Launcher entry point is not in the package.");
        if (m.RuntimeDirectory is not null) SafePaths.ValidateRelative(m.RuntimeDirectory);
    }
}
