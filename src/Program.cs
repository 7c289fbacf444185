using System.Windows.Forms;
using Hidden.Windows;
using HiddenPadWin.Core;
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
        // Retired starts (admin auto-start, local dialog assist) only answer their guard code.
        if (WinAutoStartService.IsRetiredRequest(args) || args.Contains("--local-dialog-assist", StringComparer.OrdinalIgnoreCase))
            return WindowAssist.RunLocal(MsixPackagingHelper.IsPackagedMsix(), args);
        if (args.Contains("--selftest", StringComparer.OrdinalIgnoreCase))
            return await SelfTestRunner.RunAllAsync();

        var profile = ProfileFromArgs(args);
        var tray = new Thread(() => RunTray(profile, args.Contains("--replace", StringComparer.OrdinalIgnoreCase)));
        tray.SetApartmentState(ApartmentState.STA);
        tray.Start();
        tray.Join();
        return 0;
    }

    /// <summary>The edition named by --profile NAME; without it (or with an empty name) the release edition.</summary>
    public static AppProfile ProfileFromArgs(string[] args)
    {
        var at = Array.FindIndex(args, a => a.Equals("--profile", StringComparison.OrdinalIgnoreCase));
        return AppProfile.Resolve(at >= 0 && at + 1 < args.Length ? args[at + 1] : null);
    }

    /// <summary>
    /// replace: this start (the elevated restart behind "Dialog help") asks the running instance to
    /// quit through its replace event and takes over once it has released the mutex.
    /// </summary>
    private static void RunTray(AppProfile profile, bool replace)
    {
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
