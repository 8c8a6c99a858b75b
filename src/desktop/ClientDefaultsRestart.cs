/*
 * Awaits four supplied steps strictly in order: close, restore, launch, acknowledge; a throwing
 * step skips the later ones.
 */
namespace SolriVo;

internal static class ClientDefaultsRestart
{
    internal static async Task RunAsync(
        Func<Task> close,
        Func<Task> restore,
        Func<Task> launch,
        Func<Task> acknowledge)
    {
        await close();
        await restore();
        await launch();
        await acknowledge();
    }
}
