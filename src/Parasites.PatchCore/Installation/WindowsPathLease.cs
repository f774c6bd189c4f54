/*
 * File-system steps with identity checks. A file or directory identity is its volume and file
 * index (statx on Linux, GetFileInformationByHandle on Windows), so a swapped or replaced entry is
 * noticed before it is moved or deleted. A lease checks that a folder is a real directory, not a
 * link, when it is taken; it holds no handle, so releasing it does nothing on any system.
 */
using Parasites.PatchCore.Native;

namespace Parasites.PatchCore.Installation;

public sealed class WindowsPathLease : IDisposable
{
    public sealed record FileIdentity(ulong Volume, ulong Index, long Length, long LastWriteUtcTicks);
    public sealed record DirectoryIdentity(ulong Volume, ulong Index);

    public string Path { get; }
    private WindowsPathLease(string path) => Path = path;
    public void Dispose() { }

    public static WindowsPathLease Directory(string path, bool create = true, bool traverseDirectReparse = true)
    {
        path = System.IO.Path.GetFullPath(path);
        if (!traverseDirectReparse || System.IO.Directory.Exists(path)) SafePaths.RejectReparsePoints(path);
        if (create) System.IO.Directory.CreateDirectory(path);
        else if (!System.IO.Directory.Exists(path)) throw new DirectoryNotFoundException(path);
        return new WindowsPathLease(path);
    }

    public static WindowsPathLease Parent(string path, bool create) => Directory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!, create);

    /// <summary>immutable forbids writers while open; delete lets the file be deleted meanwhile.</summary>
    public static FileStream OpenReadable(string path, bool immutable = false, bool delete = false, bool randomAccess = false)
    {
        SafePaths.RejectReparsePoints(path);
        var share = (immutable ? FileShare.Read : FileShare.ReadWrite) | (delete ? FileShare.Delete : 0);
        return new FileStream(path, FileMode.Open, FileAccess.Read, share, 64 * 1024, randomAccess ? FileOptions.RandomAccess | FileOptions.Asynchronous : FileOptions.Asynchronous);
    }

    /// <summary>
    /// Opens or creates (overwrite truncates); synchronized writes through. Exclusive shares nothing;
    /// otherwise readers and deletion are shared on Windows but no second writer, so an open lock
    /// file refuses the next holder. Elsewhere .NET enforces only FileShare.None, so both share nothing.
    /// </summary>
    public static FileStream OpenWritable(string path, bool exclusive = true, bool synchronized = false, bool createNew = true, bool overwrite = false)
    {
        SafePaths.RejectReparsePoints(path);
        var mode = overwrite ? FileMode.Create : createNew ? FileMode.OpenOrCreate : FileMode.Open;
        return new FileStream(path, mode, FileAccess.ReadWrite, exclusive || !OperatingSystem.IsWindows() ? FileShare.None : FileShare.Read | FileShare.Delete, 64 * 1024,
            FileOptions.Asynchronous | (synchronized ? FileOptions.WriteThrough : 0));
    }

    public static void ValidateWritableFile(FileStream stream)
    {
        SafePaths.RejectReparsePoints(stream.Name);
        if (!File.Exists(stream.Name)) throw new IOException("Not a regular file: " + stream.Name);
    }

    public static void Move(string source, string destination, bool overwrite = false)
    {
        SafePaths.RejectReparsePoints(source); SafePaths.RejectReparsePoints(destination);
        if (System.IO.Directory.Exists(source)) System.IO.Directory.Move(source, destination);
        else File.Move(source, destination, overwrite);
    }

    public static void MoveDirectory(string source, string destination, DirectoryIdentity expected)
    {
        if (ReadDirectoryIdentity(source) != expected) throw new IOException("The folder was replaced before moving.");
        Parent(destination, true).Dispose();
        Move(source, destination);
        if (ReadDirectoryIdentity(destination) != expected) throw new IOException("The moved folder does not match.");
    }

    public static void DeleteFile(string path) { SafePaths.RejectReparsePoints(path); File.Delete(path); }

    public static void DeleteFileIfUnchanged(string path, FileIdentity expected, bool clearReadOnly)
    {
        if (!File.Exists(path)) return;
        if (ReadFileIdentity(path) != expected) throw new IOException("The file changed since it was inspected: " + path);
        if (clearReadOnly && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }

    public static bool TryDeleteEmptyDirectory(string path)
    {
        try
        {
            SafePaths.RejectReparsePoints(path);
            if (!System.IO.Directory.Exists(path) || System.IO.Directory.EnumerateFileSystemEntries(path).Any()) return false;
            System.IO.Directory.Delete(path, false); return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Removes the old layout's game link only when it points at the expected version folder.</summary>
    public static void RemoveLegacyGameLink(string link, string expectedTarget)
    {
        var info = new DirectoryInfo(link);
        var target = info.LinkTarget is { } t ? System.IO.Path.GetFullPath(t, System.IO.Path.GetDirectoryName(info.FullName)!) : null;
        if (target is null || !System.IO.Path.TrimEndingDirectorySeparator(target).Equals(System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(expectedTarget)), StringComparison.OrdinalIgnoreCase))
            throw new IOException("The game link points somewhere unexpected.");
        info.Delete();
    }

    public static FileIdentity ReadFileIdentity(string path)
    {
        SafePaths.RejectReparsePoints(path);
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException(path);
        var (volume, index) = FileIdentityNative.Read(path);
        return new FileIdentity(volume, index, info.Length, info.LastWriteTimeUtc.Ticks);
    }

    public static DirectoryIdentity ReadDirectoryIdentity(string path)
    {
        SafePaths.RejectReparsePoints(path);
        if (!System.IO.Directory.Exists(path)) throw new DirectoryNotFoundException(path);
        var (volume, index) = FileIdentityNative.Read(path);
        return new DirectoryIdentity(volume, index);
    }
}
