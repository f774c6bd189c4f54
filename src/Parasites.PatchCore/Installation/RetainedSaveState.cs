/*
 * Records in one JSON marker at the installation root which installed version and fingerprint the
 * retained saves belong to. Save checks the fingerprint and writes the marker. Read parses it and
 * rejects bad schemas, ids or hashes for every other method. ReadValidatedSource also requires the
 * journal and a signature-verified release manifest to agree with the marker before it returns the
 * version directory.
 */
using System.Text.Json;

namespace Parasites.PatchCore.Installation;

// Save data compatibility is tied to installed release metadata.
// It is not hijacked by unrelated journals.
internal static class RetainedSaveState
{
    private const string FileName = ".retained-saves.json";

    internal static void Save(InstallationStore store, ActiveVersion active)
    {
        store.VersionDirectory(active.VersionId);
        if (!ManifestValidator.IsHash(active.Fingerprint))
            throw new InvalidDataException("Invalid retained save release.");
        StateFiles.Write(SafePaths.Resolve(store.Root, FileName),
            new Marker(1, active.VersionId, active.Fingerprint));
    }

    internal static string? ReadValidatedSource(
        InstallationStore store,
        IReadOnlyDictionary<string, byte[]> trustedKeys)
    {
        Marker? marker = Read(store);
        if (marker is null) return null;
        string directory = store.VersionDirectory(marker.VersionId);
        // The journal for the marked version must report the same fingerprint, so a marker whose
        // version journal names another release throws instead of being reused.
        if (store.ReadJournal(marker.VersionId).Fingerprint != marker.Fingerprint)
            throw new InvalidDataException("Retained saves do not match their installer journal.");
        string release = store.ReleasePath(marker.Fingerprint);
        // The release file is read under a size cap and verified against trustedKeys, and a
        // verified fingerprint that differs from the marker throws.
        if (VerifiedRelease.Verify(StateFiles.ReadBytes(release, VerifiedRelease.MaxEnvelope), trustedKeys)
                .Fingerprint != marker.Fingerprint)
            throw new InvalidDataException("Retained save manifest mismatch.");
        // A missing version directory leaves no source to reuse.
        return Directory.Exists(directory) ? directory : null;
    }

    // Only release identity decides whether a secondary save store is compatible.
    internal static string Snapshot(InstallationStore store)
    {
        Marker? marker = Read(store);
        // No marker gives "", otherwise the result is the version id, a colon and the fingerprint.
        return marker is null ? "" : marker.VersionId + ":" + marker.Fingerprint;
    }

    internal static void Clear(InstallationStore store)
    {
        string marker = SafePaths.Resolve(store.Root, FileName);
        if (File.Exists(marker))
            WindowsPathLease.DeleteFileIfUnchanged(
                marker, WindowsPathLease.ReadFileIdentity(marker), false);
    }

    private static Marker? Read(InstallationStore store)
    {
        string path = SafePaths.Resolve(store.Root, FileName);
        if (!File.Exists(path)) return null;
        Marker marker = StateFiles.Read<Marker>(path, 32768);
        // The "N" format accepts only 32 hex digits without hyphens.
        if (marker.Schema != 1 ||
            !Guid.TryParseExact(marker.VersionId, "N", out _) ||
            !ManifestValidator.IsHash(marker.Fingerprint))
            throw new InvalidDataException("Invalid retained save metadata.");
        return marker;
    }

    private sealed record Marker(int Schema, string VersionId,
        string Fingerprint);
}
