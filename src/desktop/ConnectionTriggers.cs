/*
 * Turns system resume and network-address-change events into one call of the supplied check after
 * a settle delay, five seconds by default. Each trigger re-arms one shared timer. The disposed
 * flag is read with Volatile and set with Interlocked; it stops further re-arming and callbacks
 * and makes Dispose unsubscribe and free the timer only once.
 */
using Microsoft.Win32;

namespace SolriVo;

internal sealed class ConnectionTriggers : IDisposable
{
    internal static readonly TimeSpan Settle = TimeSpan.FromSeconds(5);
    private readonly Action check;
    private readonly System.Threading.Timer timer;
    private readonly TimeSpan settle;
    private int disposed;

    internal ConnectionTriggers(
        Action checkConnection,
        TimeSpan? settleTime = null,
        bool listen = true)
    {
        check = checkConnection;
        settle = settleTime ?? Settle;
        // The timer starts unarmed and first runs only after Request gives it a due time.
        timer = new System.Threading.Timer(_ => Fire());
        // With listen false no system events are hooked, so only explicit Request calls arm the
        // timer.
        if (!listen) return;
        SystemEvents.PowerModeChanged += OnPower;
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetwork;
    }

    private void OnPower(object sender, PowerModeChangedEventArgs args)
    {
        if (args.Mode == PowerModes.Resume) Request();
    }

    private void OnNetwork(object? sender, EventArgs args) => Request();

    internal void Request()
    {
        // Re-arming the same timer coalesces a burst: only the last trigger fires.
        if (Volatile.Read(ref disposed) == 0)
            timer.Change(settle, Timeout.InfiniteTimeSpan);
    }

    private void Fire()
    {
        if (Volatile.Read(ref disposed) != 0) return;
        try { check(); }
        catch (Exception) { } // never let a timer callback throw
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        SystemEvents.PowerModeChanged -= OnPower;
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetwork;
        timer.Dispose();
    }
}
