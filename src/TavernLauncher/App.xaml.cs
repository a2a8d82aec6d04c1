/*
 * Keeps one launcher instance per user session through a named mutex. A second start sets the
 * named show event and shuts down at once. The first instance starts a background thread that
 * waits on that event and, on the UI dispatcher, brings its main window back from the tray. OnExit
 * sets a private stop event to end that loop, releases the mutex only if this instance acquired
 * it, and disposes the handles.
 */
using System;
using System.Threading;
using System.Windows;

namespace TavernLauncher;

public partial class App : Application
{
    private const string MutexName = @"Local\IceveilHold.Launcher";
    private const string ShowEventName = @"Local\IceveilHold.Launcher.Show";

    private Mutex _mutex;
    private bool _ownsMutex;
    private EventWaitHandle _showEvent;
    private EventWaitHandle _stopEvent;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _mutex = new Mutex(false, MutexName);
        try
        {
            // A zero timeout only tests ownership without blocking; true means no other launcher
            // holds the mutex.
            _ownsMutex = _mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is still granted to the caller, so a previous holder that died
            // without releasing it counts as ownership here.
            _ownsMutex = true;
        }

        if (!_ownsMutex)
        {
            SignalRunningLauncher();
            Shutdown();
            return;
        }

        // AutoReset, so one Set from a second instance produces one wake-up of the watcher, after
        // which the event resets itself.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        _stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        var show = _showEvent;
        var stop = _stopEvent;

        // A background thread, so the blocked wait cannot keep the process alive after the window
        // closes.
        new Thread(() => WatchShow(show, stop))
        {
            IsBackground = true,
            Name = "LauncherShow"
        }.Start();

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Setting stop before disposing makes WaitAny return index 1, which ends the watcher loop.
        _stopEvent?.Set();
        if (_ownsMutex)
        {
            _mutex?.ReleaseMutex();
        }
        _showEvent?.Dispose();
        _stopEvent?.Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }

    private static void WatchShow(EventWaitHandle show, EventWaitHandle stop)
    {
        var handles = new WaitHandle[] { show, stop };
        // WaitAny returns the index of the signalled handle: 0 (show) runs the body and waits
        // again, 1 (stop) ends the thread.
        while (WaitHandle.WaitAny(handles) == 0)
        {
            // This runs on the watcher thread, so the window work is queued to the UI dispatcher.
            Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Current?.MainWindow is MainWindow main)
                {
                    main.ShowFromTray();
                }
            }));
        }
    }

    private static void SignalRunningLauncher()
    {
        // Up to 20 tries 100 ms apart (about 2 s) cover a first instance that owns the mutex but
        // has not created the event yet; if it never appears, this instance still exits without a
        // message.
        for (var i = 0; i < 20; i++)
        {
            try
            {
                using var event_ = EventWaitHandle.OpenExisting(ShowEventName);
                event_.Set();
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(100);
            }
        }
    }
}
