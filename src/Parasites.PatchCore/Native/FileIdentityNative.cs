/*
 * Reads the volume and file index of a path without following a final link: statx on Linux (its
 * structure has the same layout on every architecture) and GetFileInformationByHandle on Windows.
 * Other systems fall back to the creation time, which is kept across renames on one volume.
 */
using System.Runtime.InteropServices;
using Parasites.PatchCore.Persistence.Windows;

namespace Parasites.PatchCore.Native;

internal static partial class FileIdentityNative
{
    public static (ulong Volume, ulong Index) Read(string path)
    {
        if (OperatingSystem.IsWindows()) return WindowsFileIdentity.Read(path);
        if (OperatingSystem.IsLinux())
        {
            var buffer = new byte[256];
            if (statx(-100, path, 0x100, 0x100, buffer) != 0) throw new IOException($"Cannot read file identity ({Marshal.GetLastPInvokeError()}): {path}");
            var major = BitConverter.ToUInt32(buffer, 136); var minor = BitConverter.ToUInt32(buffer, 140);
            return (((ulong)major << 32) | minor, BitConverter.ToUInt64(buffer, 32));
        }
        return (0, (ulong)File.GetCreationTimeUtc(path).Ticks);
    }

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int statx(int dirfd, string path, int flags, uint mask, byte[] buffer);
}
