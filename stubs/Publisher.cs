/*
 * Stand-in for the release publishing pipeline behind the outside release service: turns folders
 * of game files into a signed release repository (manifest, delivery index, blocks and packs) and
 * launcher build folders into signed launcher packages. Keys are generated once and kept in the
 * stub's data folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Parasites.PatchCore;
using Parasites.PatchCore.Cdc;
using Parasites.PatchCore.Distribution;
using Parasites.PatchCore.Installation;
using Parasites.PatchCore.SelfUpdate;

namespace Parasites.Stubs;

public sealed record PublishedRelease(ReleaseInfo Info, byte[] Manifest, byte[] Delivery);
public sealed record LauncherPackage(string ReleaseId, byte[] Envelope, string Folder);

public sealed class Publisher
{
    public ECDsa ReleaseKey { get; } public ECDsa LauncherKey { get; } public ECDsa OtherKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string Repository { get; }
    public BlockStore Objects { get; }

    public Publisher(string data)
    {
        Directory.CreateDirectory(data); Repository = Path.Combine(data, "repository"); Objects = new BlockStore(Path.Combine(Repository, "objects"));
        ReleaseKey = LoadKey(Path.Combine(data, "release-key.pk8")); LauncherKey = LoadKey(Path.Combine(data, "launcher-key.pk8"));
    }

    static ECDsa LoadKey(string path)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(path)) key.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _); else File.WriteAllBytes(path, key.ExportPkcs8PrivateKey());
        return key;
    }

    public static string PublicKey(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// <summary>Chunks every file of the folder into blocks, packs them and signs manifest and delivery index.</summary>
    public async Task<PublishedRelease> PublishAsync(string folder, int sequence, DateTimeOffset publishedAt)
    {
        var id = $"release-{sequence}";
        var files = new List<ReleaseFile>(); var blocks = new Dictionary<string, Block>();
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var list = new List<Block>(); await using var input = File.OpenRead(path);
            await new ContentChunker().ScanAsync(input, async (bytes, _, ct) =>
            { var block = new Block(BlockStore.Hash(bytes.Span), bytes.Length); list.Add(block); if (blocks.TryAdd(block.Sha256, block)) await Objects.WriteAsync(block, bytes, ct); }, default);
            input.Position = 0;
            files.Add(new ReleaseFile(Path.GetRelativePath(folder, path).Replace('\\', '/'), input.Length, Convert.ToHexStringLower(await SHA256.HashDataAsync(input)), [.. list]));
        }
        var launch = files.FirstOrDefault(f => f.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))?.Path;
        var manifest = new ReleaseManifest(1, ReleaseManifest.DocumentKind, "the-parasites", id, $"1.{sequence - 1}.0", "stable", sequence, launch, [.. files]);
        // A release published before with the same files keeps its signed manifest, so its fingerprint stays the same across restarts.
        var folderOut = Path.Combine(Repository, "releases", id); var earlier = Path.Combine(folderOut, "manifest.signed.json");
        if (File.Exists(earlier) && VerifiedRelease.Verify(File.ReadAllBytes(earlier), Trust(ReleaseKey, "stub-release")) is var kept
            && JsonSerializer.Serialize(kept.Manifest, ManifestJson.Options) == JsonSerializer.Serialize(manifest, ManifestJson.Options))
            return new PublishedRelease(Info(kept), kept.Envelope, File.ReadAllBytes(Path.Combine(folderOut, "delivery.signed.json")));
        ReleaseInfo Info(VerifiedRelease release) => new(id, manifest.Version, "stable", sequence, release.Fingerprint, files.Sum(f => f.Length), publishedAt, new() { ["en-US"] = $"Version {manifest.Version}." });
        var envelope = VerifiedRelease.Sign(manifest, "stub-release", ReleaseKey); var release = VerifiedRelease.Verify(envelope, Trust(ReleaseKey, "stub-release"));
        // Blocks are stored raw in packs of at most 32 MiB.
        var packs = new List<DeliveryPack>(); var delivery = new List<DeliveryBlock>(); var pack = new MemoryStream();
        async Task Flush()
        {
            if (pack.Length == 0) return; var bytes = pack.ToArray(); var hash = BlockStore.Hash(bytes); var path = Path.Combine(Repository, DeliveryFormat.PackObjectKey(hash));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!); await File.WriteAllBytesAsync(path, bytes); packs.Add(new DeliveryPack(hash, bytes.Length)); pack = new MemoryStream();
        }
        foreach (var block in blocks.Values)
        {
            if (pack.Length + block.Length > 32 * 1024 * 1024) await Flush();
            delivery.Add(new DeliveryBlock(block.Sha256, block.Length, packs.Count, pack.Length, block.Length, block.Sha256, "raw"));
            pack.Write((await Objects.TryReadAsync(block, default))!);
        }
        await Flush();
        var index = DeliveryFormat.Sign(new DeliveryIndexDocument(1, DeliveryIndexDocument.DocumentKind, id, release.Fingerprint, [.. packs], [.. delivery]), "stub-release", ReleaseKey);
        Directory.CreateDirectory(folderOut);
        ReleaseRepository.WriteAtomic(Path.Combine(folderOut, "manifest.signed.json"), envelope); ReleaseRepository.WriteAtomic(Path.Combine(folderOut, "delivery.signed.json"), index);
        return new PublishedRelease(Info(release), envelope, index);
    }

    /// <summary>Signs a launcher build folder as package number sequence; its files go under app/ with the apphost named THE_PARASITES_Launcher.exe.</summary>
    public LauncherPackage PackLauncher(string build, int sequence, bool untrusted, byte[] settings)
    {
        var id = $"launcher-{sequence}"; var folder = Path.Combine(Repository, "launcher", id);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        var files = new List<LauncherUpdateFile>();
        // The package carries the stub's settings beside its program, in place of any the build holds.
        var settingsPath = Path.Combine(folder, "app", "launcher-settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!); File.WriteAllBytes(settingsPath, settings);
        files.Add(new LauncherUpdateFile("app/launcher-settings.json", settings.Length, Convert.ToHexStringLower(SHA256.HashData(settings))));
        foreach (var path in Directory.EnumerateFiles(build, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var relative = "app/" + Path.GetRelativePath(build, path).Replace('\\', '/');
            if (relative == "app/launcher-settings.json") continue;
            if (relative == "app/THE_PARASITES_Launcher") relative += ".exe";
            var target = Path.Combine(folder, relative); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(path, target);
            files.Add(new LauncherUpdateFile(relative, new FileInfo(path).Length, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)))));
        }
        var manifest = new LauncherUpdateManifest(1, "parasites-launcher-manifest-v1", "the-parasites-launcher", id, $"0.{sequence}.0", sequence, "app/THE_PARASITES_Launcher.exe", null!, [.. files]);
        return new LauncherPackage(id, LauncherUpdateFormat.Sign(manifest, "stub-launcher", untrusted ? OtherKey : LauncherKey), folder);
    }

    public static Dictionary<string, byte[]> Trust(ECDsa key, string id) => new() { [id] = key.ExportSubjectPublicKeyInfo() };
}
