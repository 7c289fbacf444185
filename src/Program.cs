using System.Windows.Forms;
using HiddenPadWin.Profiles;
using HiddenPadWin.SelfTest;
using HiddenPadWin.UI;

namespace HiddenPadWin;

/// <summary>
/// The start: --selftest runs the loopback self-test in the console and returns its exit code;
/// any other start runs the tray companion on an STA thread, one instance per edition.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Contains("--selftest", StringComparer.OrdinalIgnoreCase))
            return await SelfTestRunner.RunAllAsync();

        var tray = new Thread(() => RunTray(args.Contains("--replace", StringComparer.OrdinalIgnoreCase)));
        tray.SetApartmentState(ApartmentState.STA);
        tray.Start();
        tray.Join();
        return 0;
    }

    /// <summary>
    /// replace: this start (the elevated restart behind "Dialog help") asks the running instance to
    /// quit through its replace event and takes over once it has released the mutex.
    /// </summary>
    private static void RunTray(bool replace)
    {
        var profile = AppProfile.CompileTimeDefault;
        using var mutex = new Mutex(true, profile.MutexName, out var firstInstance);
        if (!firstInstance && replace && EventWaitHandle.TryOpenExisting(profile.ReplaceEventName, out var replaceRunning))
        {
            using (replaceRunning) replaceRunning.Set();
            try { firstInstance = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { firstInstance = true; }
        }
        if (!firstInstance)
        {
            // Another instance owns the tray: ask it to show its window and leave.
            if (EventWaitHandle.TryOpenExisting(profile.ActivateEventName, out var running))
                using (running) running.Set();
            return;
        }

        using var activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, profile.ActivateEventName);
        using var replaceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, profile.ReplaceEventName);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var runtime = new CompanionRuntime(profile);
        runtime.Start();
        Application.Run(new TrayApplication(runtime, activateEvent, replaceEvent));
    }
}
