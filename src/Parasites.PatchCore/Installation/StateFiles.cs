/*
 * Small JSON and byte records of an installation, read under a size limit and written atomically
 * beside their final name, creating the parent folder when needed; a stream is written the same
 * way, whatever its size.
 */
using System.Text.Json;
using Parasites.PatchCore.Distribution;

namespace Parasites.PatchCore.Installation;

public static class StateFiles
{
    public static T Read<T>(string path, int limit = 1024 * 1024)
    {
        var bytes = ReadBytes(path, limit); ManifestJson.CheckJson(bytes, limit);
        return JsonSerializer.Deserialize<T>(bytes, ManifestJson.Options) ?? throw new InvalidDataException("Missing state: " + path);
    }
    public static void Write<T>(string path, T value) => WriteBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, ManifestJson.Options));
    public static byte[] ReadBytes(string path, int limit = VerifiedRelease.MaxEnvelope) => ReleaseRepository.Read(path, limit);
    public static void WriteBytes(string path, byte[] bytes) => ReleaseRepository.WriteAtomic(path, bytes);
    public static void WriteBytes(string path, Stream content) => ReleaseRepository.WriteAtomic(path, content);
}
