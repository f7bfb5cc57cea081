using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ValmeTo.Windows;

/// <summary>
/// Single-instance enforcement + cross-instance restore. A second instance
/// does not keep running: it signals the original instance via a named
/// EventWaitHandle to restore its window from the tray, then exits.
/// </summary>
public partial class App : Application
{
    private const string MutexName = @"Local\ValmeTo.Windows.Singleton";
    private const string RestoreEventName = @"Local\ValmeTo.Windows.Restore";
    private static Mutex? _instanceMutex;
    private static EventWaitHandle? _restoreEvent;
    private static bool _ownsMutex;
    private CancellationTokenSource? _restoreStop;

    public App()
    {
        // Create the named restore event BEFORE the mutex so a second
        // instance can signal us even mid-startup.
        try
        {
            // AutoReset means each Set wakes the listener once, so each relaunch triggers one
            // restore. If the event already exists, this opens it.
            _restoreEvent = new EventWaitHandle(
                initialState: false,
                mode: EventResetMode.AutoReset,
                name: RestoreEventName);
        }
        catch
        {
            // Named event creation failed. Continue without restore-handoff;
            // single-instance detection still works.
            _restoreEvent = null;
        }

        // Requesting initial ownership means that when createdNew is true, this process holds the
        // mutex until exit. When it is false, ownership is not held, and _ownsMutex records that
        // for OnExit.
        _instanceMutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        _ownsMutex = createdNew;
        if (!createdNew)
        {
            // Another instance owns the mutex. Signal it to restore itself
            // and exit silently.
            try { _restoreEvent?.Set(); } catch { }
            // Exits before OnStartup runs, so the second copy never creates a window or starts a
            // listener.
            Environment.Exit(0);
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Start the restore-listener AFTER WPF main loop is up so the
        // dispatcher is available for cross-thread invocation.
        _restoreStop = new CancellationTokenSource();
        _ = Task.Run(() => RestoreLoop(_restoreStop.Token));
        base.OnStartup(e);
    }

    private void RestoreLoop(CancellationToken token)
    {
        if (_restoreEvent is null) return;
        // WaitAny reports the lowest signalled index, so if both fire together the restore event
        // wins; the token check below still stops the loop.
        var handles = new WaitHandle[] { _restoreEvent, token.WaitHandle };
        while (true)
        {
            var signalled = WaitHandle.WaitAny(handles);
            // Index 0 = the named event fired (someone launched another
            // instance and asked us to come forward).
            // Index 1 = our cancellation token fired (shutting down).
            if (signalled != 0 || token.IsCancellationRequested) return;
            // BeginInvoke queues the restore without blocking this thread, so the loop is waiting
            // again at once.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Application.Current.MainWindow is MainWindow m)
                {
                    m.RestoreFromTray();
                }
            }));
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            _restoreStop?.Cancel();
            // Cancel is requested first, so when this Set wakes the listener, its token check
            // makes it return instead of restoring the window.
            _restoreEvent?.Set();     // unblock the wait thread before dispose
        }
        catch { }
        try
        {
            _restoreStop?.Dispose();
            _restoreEvent?.Dispose();
            // Mutex.ReleaseMutex must only be called by an actual owner.
            if (_ownsMutex)
            {
                _instanceMutex?.ReleaseMutex();
            }
            _instanceMutex?.Dispose();
        }
        catch { }
        base.OnExit(e);
    }
}
