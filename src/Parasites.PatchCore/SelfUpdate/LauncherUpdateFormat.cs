/*
 * Records the launcher manifest's release details and its file list, each file with a byte length
 * and a SHA-256 hash.
 */
namespace Parasites.PatchCore.SelfUpdate;

/// <summary>Signed launcher-origin manifest for the persistent launcher package.</summary>
public sealed record LauncherUpdateManifest(int Schema,string Kind,string Product,string ReleaseId,string Version,long Sequence,string EntryPoint,string RuntimeDirectory,LauncherUpdateFile[] Files);
public sealed record LauncherUpdateFile(string Path,long Length,string Sha256);
