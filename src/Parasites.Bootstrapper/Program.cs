/*
 * Initializes the hot slot, activates the stable slot from it, then returns the exit code of
 * supervising that activation, with 3 signalling a bootstrap wait or a null activation.
 */
using Parasites.PatchCore.SelfUpdate;

internal partial class Program
{
    static async Task<int> Main(string[] args)
    {
        var cancellation = new System.Threading.CancellationTokenSource();

        Console.CancelKeyPress += (_, e) =>
        {
            // Stops Ctrl+C from ending the process at once, so the awaited steps are stopped
            // through the token instead.
            e.Cancel = true;
            cancellation.Cancel();
        };

        var store = LauncherUpdateStore.CreateDefault();
        LauncherSlot slot;

        try
        {
            slot = await store.EnsureHotSlotInitializedAsync(cancellation.Token);
        }
        catch (LauncherBootstrapWaitRequiredException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 3;
        }

        var activation = await store.ActivateStableSlotAsync(slot, cancellation.Token);
        if (activation == null)
        {
            return 3;
        }

        return await Supervise(activation, cancellation.Token);
    }
}
