/*
 * The bootstrapper's side of the store: the default store read from launcher-settings.json beside
 * the program, bringing the hot slot up to the newest signed package (update feed first, then a
 * package bundled in the root, then the active slot), and activating it with a fall back to the
 * previous slot when the new launcher does not report healthy.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Parasites.PatchCore.Distribution;
using Parasites.PatchCore.Installation;

namespace Parasites.PatchCore.SelfUpdate;

public sealed partial class LauncherUpdateStore
{
    public static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(60);
    /// <summary>Launched processes stay referenced so their exit code can be read after the store released its handle.</summary>
    private static readonly ConcurrentDictionary<int, Process> launched = new();
    private LauncherUpdateClient? client; private string downloads = "";

    /// <summary>Root relative to the local application data folder, update origin and trusted keys (key ID to base64 SPKI).</summary>
    private sealed record Settings(string Root, string UpdateOrigin, Dictionary<string, string> LauncherKeys);

    public static LauncherUpdateStore CreateDefault(string? settingsPath = null)
    {
        settingsPath ??= Path.Combine(AppContext.BaseDirectory, "launcher-settings.json");
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(settingsPath), ManifestJson.Options) ?? throw new InvalidDataException("Missing launcher settings.");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), settings.Root);
        var trust = (settings.LauncherKeys ?? []).ToDictionary(p => p.Key, p => Convert.FromBase64String(p.Value));
        Directory.CreateDirectory(root);
        return new LauncherUpdateStore(root, trust, StartKept)
        { client = new LauncherUpdateClient(new Uri(settings.UpdateOrigin), LauncherUpdateClient.CreateHttpClient(), trust), downloads = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(root))!, "LauncherDownloads") };
    }

    /// <summary>Waits for a launcher this process started and returns its exit code.</summary>
    public static async Task<int> WaitForExitAsync(int processId, CancellationToken ct)
    {
        if (!launched.TryGetValue(processId, out var process)) throw new InvalidOperationException("The launcher was not started here.");
        await process.WaitForExitAsync(ct); return process.ExitCode;
    }

    /// <summary>
    /// Returns the slot to run: a newer package from the feed, staged; else a newer bundled package;
    /// else the active slot. A feed that cannot be reached or verified leaves the active slot in use.
    /// </summary>
    public async Task<LauncherSlot> EnsureHotSlotInitializedAsync(CancellationToken ct)
    {
        RecoverInterrupted();
        if (client is not null)
        {
            try
            {
                var (manifest, envelope) = await client.LatestAsync(ct);
                if (manifest.Sequence > HighestSequence) return await StageAsync(await client.DownloadAsync(envelope, downloads, null, ct), ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or CryptographicException or JsonException or OperationCanceledException && !ct.IsCancellationRequested)
            { Console.Error.WriteLine($"Launcher update skipped: {ex.Message}"); }
        }
        if (File.Exists(PathFor("launcher-manifest.signed.json")) && await StageBundledAsync(ct) is { } bundled) return bundled;
        return Active ?? throw new LauncherBootstrapWaitRequiredException("No launcher is installed yet; start again once the update service can be reached.");
    }

    /// <summary>
    /// Starts the active slot, or activates a new one and prunes old slots. When the new launcher is
    /// rolled back the previous slot is started instead; null when there is none.
    /// </summary>
    public async Task<LauncherActivationResult?> ActivateStableSlotAsync(LauncherSlot slot, CancellationToken ct)
    {
        if (Active is { } active && active.Id == slot.Id) return new LauncherActivationResult(true, "current", active, await LaunchCurrentAsync(ct));
        var result = await ActivateAsync(slot.Id, HealthTimeout, ct);
        if (result.Healthy) { PruneOldSlots(); return result; }
        Console.Error.WriteLine($"Launcher {slot.Version} was rolled back: {result.Reason}");
        return result.Active is null ? null : result with { ProcessId = await LaunchCurrentAsync(ct) };
    }

    /// <summary>
    /// The launcher may still hold the state file open while it starts; the write is retried until
    /// the health timeout.
    /// </summary>
    private async Task WritePidStateAfterReadersCloseAsync(UpdateState state, TimeSpan timeout, CancellationToken ct)
    {
        var timer = Stopwatch.StartNew();
        while (true)
        {
            try { WriteState(state); return; }
            catch (IOException) when (timer.Elapsed < timeout) { await Task.Delay(50, ct); }
        }
    }

    private static ILauncherUpdateProcess StartKept(ProcessStartInfo info)
    {
        // Package files are written without mode bits; the entry point is made executable on Unix.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(info.FileName, File.GetUnixFileMode(info.FileName) | UnixFileMode.UserExecute);
        var process = Process.Start(info) ?? throw new IOException("Launcher did not start.");
        launched[process.Id] = process; return new KeptProcess(process);
    }

    private sealed class KeptProcess(Process process) : ILauncherUpdateProcess
    {
        public int Id => process.Id; public long StartTimeUtcTicks { get; } = process.StartTime.ToUniversalTime().Ticks; public bool HasExited => process.HasExited;
        public void Terminate() { if (process.HasExited) return; process.Kill(true); if (!process.WaitForExit(10_000)) throw new IOException("Failed launcher did not terminate."); }
        public void Dispose() { }
    }
}
