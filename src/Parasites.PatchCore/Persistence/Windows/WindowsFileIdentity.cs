/*
 * Windows volume serial number and file index of a file or folder, read from a handle opened
 * without following a final link and with sharing that never blocks other users of the entry.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Parasites.PatchCore.Persistence.Windows;

internal static partial class WindowsFileIdentity
{
    public static (ulong Volume, ulong Index) Read(string path)
    {
        // FILE_READ_ATTRIBUTES, share all, OPEN_EXISTING, BACKUP_SEMANTICS | OPEN_REPARSE_POINT.
        using var handle = CreateFileW(path, 0x80, 7, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
        var info = new byte[52];
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, info)) throw new IOException($"Cannot read file identity ({Marshal.GetLastPInvokeError()}): {path}");
        return (BitConverter.ToUInt32(info, 28), ((ulong)BitConverter.ToUInt32(info, 44) << 32) | BitConverter.ToUInt32(info, 48));
    }

    [LibraryImport("kernel32", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [LibraryImport("kernel32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetFileInformationByHandle(SafeFileHandle handle, byte[] info);
}
