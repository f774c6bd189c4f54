/*
 * The machine-facing implementations the program creates: free space of the volume that holds a
 * path, and whether a game process runs from a folder (found through each process's executable).
 */
using System.Diagnostics;

namespace Parasites.PatchCore.Installation;

public sealed class VolumeDiskSpace : IDiskSpace
{
    /// <summary>Uses the mounted volume with the longest root that contains the path's nearest existing folder.</summary>
    public long AvailableBytes(string path)
    {
        var full = Path.GetFullPath(path);
        while (!Directory.Exists(full) && Path.GetDirectoryName(full) is { } parent) full = parent;
        var drive = DriveInfo.GetDrives().Where(d => d.IsReady && IsUnder(full, d.RootDirectory.FullName))
            .MaxBy(d => d.RootDirectory.FullName.Length) ?? throw new IOException("No volume holds " + path);
        return drive.AvailableFreeSpace;
    }
    internal static bool IsUnder(string path, string folder) =>
        (Path.TrimEndingDirectorySeparator(path) + Path.DirectorySeparatorChar).StartsWith(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}

public sealed class ProcessGameActivity : IGameActivity
{
    public bool IsRunning(string root) => IsRunningInFolder(root, true);

    public bool IsRunningInFolder(string folder, bool recursive)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        foreach (var process in Process.GetProcesses())
            using (process)
            {
                string? module;
                try { module = process.MainModule?.FileName; }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { continue; }
                if (module is null || process.Id == Environment.ProcessId) continue;
                if (recursive ? VolumeDiskSpace.IsUnder(module, full) : string.Equals(Path.GetDirectoryName(module), full, StringComparison.OrdinalIgnoreCase)) return true;
            }
        return false;
    }
}
