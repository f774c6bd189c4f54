/*
 * Signals conflicting portable save data after both copies were kept, carrying the conflicting
 * relative path.
 */
using System.Security.Cryptography;

namespace Parasites.PatchCore.Installation;

public sealed class PortableSaveConflictException(string relativePath)
    : IOException("Conflicting portable save data; both copies were preserved.")
{
    public string RelativePath { get; } = relativePath;
}
