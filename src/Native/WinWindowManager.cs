/*
 * Top-level windows as the phone sees them: the foreground app snapshot, the window rail (visible,
 * titled, unowned windows in Z order, ids are window handles in decimal), activation, the focus
 * step before a dropped image is pasted, window peek and opening an app by name or path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

public sealed class WinWindowManager : IDisposable
{
    private const uint GW_OWNER = 4;
    private const int SW_RESTORE = 9;

    public ForegroundAppSnapshot GetForegroundInfo() => Describe(Win32Native.GetForegroundWindow());

    public WindowRailResponse GetWindowRailSnapshot()
    {
        var fg = Win32Native.GetForegroundWindow();
        var windows = new List<ForegroundAppSnapshot>();
        Win32Native.EnumWindows((hwnd, _) =>
        {
            if (Win32Native.IsWindowVisible(hwnd) && Win32Native.GetWindow(hwnd, GW_OWNER) == nint.Zero)
            {
                var w = Describe(hwnd);
                if (w.WindowTitle.Length > 0 && w.Pid != Environment.ProcessId) windows.Add(w);
            }
            return true;
        }, nint.Zero);

        var entries = new List<WindowRailEntry>(windows.Count);
        foreach (var w in windows)
        {
            var same = windows.FindAll(o => o.BundleId == w.BundleId);
            entries.Add(new WindowRailEntry(w.Hwnd.ToString(), w.BundleId, w.AppName, w.WindowTitle, same.IndexOf(w), same.Count));
        }
        return new WindowRailResponse(true, entries, Math.Max(0, windows.FindIndex(w => w.Hwnd == fg)));
    }

    public static void ActivateWindow(nint hwnd)
    {
        if (Win32Native.IsIconic(hwnd)) Win32Native.ShowWindow(hwnd, SW_RESTORE);
        Win32Native.SetForegroundWindow(hwnd);
    }

    /// <summary>
    /// Brings the dropped-on window forward and pastes, unless the window is gone, belongs to
    /// another app, or the clipboard no longer holds what the phone saw.
    /// </summary>
    public bool FocusForImagePaste(string? windowId, string? bundleId, string? title, Func<bool> clipboardUnchanged, Action paste)
    {
        if (!TryParseWindowId(windowId, out var hwnd)) return false;
        var w = Describe(hwnd);
        if (!string.IsNullOrEmpty(bundleId) && !string.Equals(w.BundleId, bundleId, StringComparison.OrdinalIgnoreCase)) return false;
        ActivateWindow(hwnd);
        if (!clipboardUnchanged()) return false;
        paste();
        return true;
    }

    /// <summary>begin and end bracket a peek on the phone; preview raises the named window, if any.</summary>
    public bool HandleWindowPeek(string action, string? windowId)
    {
        if (action is "begin" or "end") return true;
        if (action != "preview") return false;
        if (windowId is null) return true;
        if (!TryParseWindowId(windowId, out var hwnd)) return false;
        ActivateWindow(hwnd);
        return true;
    }

    public (bool ok, string? error) OpenApplication(string app)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(app) { UseShellExecute = true });
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public void Dispose()
    {
    }

    private static bool TryParseWindowId(string? windowId, out nint hwnd)
    {
        hwnd = long.TryParse(windowId, out var v) ? (nint)v : nint.Zero;
        return hwnd != nint.Zero && Win32Native.IsWindow(hwnd);
    }

    private static ForegroundAppSnapshot Describe(nint hwnd)
    {
        if (hwnd == nint.Zero) return new ForegroundAppSnapshot(0, "", "", "", nint.Zero);
        Win32Native.GetWindowThreadProcessId(hwnd, out uint pid);
        var path = Win32Native.TryQueryProcessImagePath(pid) ?? "";
        var title = new StringBuilder(256);
        Win32Native.GetWindowTextW(hwnd, title, title.Capacity);
        return new ForegroundAppSnapshot((int)pid, Path.GetFileNameWithoutExtension(path), path, title.ToString(), hwnd);
    }
}
