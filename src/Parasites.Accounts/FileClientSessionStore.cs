/*
 * Keeps the signed-in ClientSession in account-session.dpapi under the user's launcher profile.
 * Every write replaces the file atomically; on Unix the file is readable by its owner alone. An
 * unreadable or malformed file loads as no session.
 */
using System.Text.Json;
using Parasites.PatchCore.Distribution;

namespace Parasites.Accounts;

public sealed class FileClientSessionStore(string profile) : IClientSessionStore
{
    readonly string path = Path.Combine(Path.GetFullPath(profile), "account-session.dpapi");

    public Task<ClientSession?> LoadAsync(CancellationToken ct)
    {
        if (!File.Exists(path)) return Task.FromResult<ClientSession?>(null);
        try { return Task.FromResult(JsonSerializer.Deserialize<ClientSession>(ReleaseRepository.Read(path, 65536), JsonSerializerOptions.Web)); }
        catch (Exception e) when (e is JsonException or InvalidDataException or IOException or UnauthorizedAccessException) { return Task.FromResult<ClientSession?>(null); }
    }

    public Task SaveAsync(ClientSession session, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        ReleaseRepository.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(session, JsonSerializerOptions.Web));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken ct) { File.Delete(path); return Task.CompletedTask; }
}
