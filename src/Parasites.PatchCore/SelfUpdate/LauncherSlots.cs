/*
 * A staged launcher package, the outcome of activating one, the running launcher as the store
 * sees it, the receipt a healthy launcher writes, and the bootstrap wait that stops the
 * bootstrapper when no launcher can be installed yet.
 */
namespace Parasites.PatchCore.SelfUpdate;

public sealed record LauncherSlot(string Id, string Fingerprint, string Version, long Sequence);
/// <summary>Active is the slot left active afterwards; ProcessId is the launcher started for the attempt.</summary>
public sealed record LauncherActivationResult(bool Healthy, string Reason, LauncherSlot? Active, int ProcessId);
/// <summary>Written by a starting launcher to the path in PARASITES_UPDATE_HEALTH_PATH with the token from PARASITES_UPDATE_HEALTH_TOKEN.</summary>
public sealed record LauncherHealthReceipt(string Token, int ProcessId);

public interface ILauncherUpdateProcess : IDisposable
{
    int Id { get; }
    long StartTimeUtcTicks { get; }
    bool HasExited { get; }
    void Terminate();
}

public sealed class LauncherBootstrapWaitRequiredException(string message) : Exception(message);
