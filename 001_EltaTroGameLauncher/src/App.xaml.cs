/*
 * Hooks the crash logs and enforces a single running launcher before any window starts. At startup
 * it records a `--updated` process id for `LauncherCore`, then routes AppDomain, dispatcher and
 * task exceptions to `LauncherCore.CrashLog`. It then tries to create the named mutex, and exits
 * if another launcher already has it. `ReleaseOneLauncher` disposes the handle so a new instance
 * can create the mutex again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace EltaTro.GameLauncher;

public partial class App : Application
{
    // Single-instance lock held while this process runs.
    private static Mutex? _one;
    /// <summary>
    /// The `Global\` prefix puts the name in the machine-wide namespace, so launchers in other user
    /// sessions see the same mutex.
    /// </summary>
    private const string OneName = "Global\\EltaTroLauncher_One_v1";

    protected override void OnStartup(StartupEventArgs e)
    {
        // This only applies with exactly two arguments, for example `--updated 4312`, which sets
        // `UpdatedFromPid` to 4312; any other argument list leaves it unchanged.
        if (e.Args.Length == 2 && e.Args[0] == "--updated"
            && int.TryParse(e.Args[1], out int oldPid))
            LauncherCore.UpdatedFromPid = oldPid;

        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
            LauncherCore.CrashLog("AppDomain" + (a.IsTerminating ? " (ending)" : ""),
                                  a.ExceptionObject as Exception);
        DispatcherUnhandledException += (_, a) =>
        {
            LauncherCore.CrashLog("Dispatcher", a.Exception);
            a.Handled = true;   // keep the launcher alive
        };
        TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            LauncherCore.CrashLog("Task", a.Exception);
            a.SetObserved();
        };

        if (!TakeOneLauncher())
        {
            MessageBox.Show("RCX Launcher เปิดอยู่แล้ว (ดูที่แถบงานหรือถาดระบบ)" + "\n\n"
                          + "RCX Launcher is already open.",
                            "RCX Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
            // Exiting here skips `base.OnStartup`, so the second instance never creates a window.
            Environment.Exit(0);
        }

        base.OnStartup(e);
    }

    /// <summary>
    /// Creates the single-instance mutex; returns false when another launcher already holds it
    /// or it belongs to another user session.
    /// </summary>
    public static bool TakeOneLauncher()
    {
        bool created;
        try
        {
            // `created` is true only when this call made the mutex. The handle is kept in `_one`
            // so the name stays alive for the whole run.
            _one = new Mutex(initiallyOwned: false, OneName, out created);
        }
        catch (UnauthorizedAccessException) { created = false; }   // another user session owns it
        return created;
    }

    public static void ReleaseOneLauncher()
    {
        _one?.Dispose();
        _one = null;
    }
}
