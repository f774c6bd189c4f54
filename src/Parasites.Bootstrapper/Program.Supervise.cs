/*
 * Waits on the launcher that the activation started and returns its exit code; Ctrl+C stops the
 * wait and returns 130.
 */
using Parasites.PatchCore.SelfUpdate;

internal partial class Program
{
    static async Task<int> Supervise(LauncherActivationResult activation, CancellationToken ct)
    {
        try { return await LauncherUpdateStore.WaitForExitAsync(activation.ProcessId, ct); }
        catch (OperationCanceledException) { return 130; }
    }
}
