/*
 * Reads and writes monitor brightness over DDC/CI, samples the screen pixel under the cursor, and
 * manages two kinds of WPF overlay: full-screen black shield windows and a small click-through
 * pointer dot. The brightness calls walk the monitors primary first, open their physical-monitor
 * handles, act on those that report a usable range and always release the handles. The last good
 * reading is cached and returned whenever the hardware refuses. Shared flags and pending pointer
 * values change under _lock, and all window work is posted to the WPF application dispatcher, so
 * windows are created, moved and closed only inside dispatcher closures. Dispose sets _disposed
 * first, so closures still queued stop building windows, then posts a teardown that closes every
 * overlay.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows; // WindowsPresentation
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using HiddenPadWin.Protocol;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;

namespace HiddenPadWin.Native;

/// <summary>
/// Extras backend. Hardware brightness via DXVA2 (best-effort, the last known
/// value is reported when the monitor refuses the call), cursor color sampling
/// for Color Sniper, the full-screen Privacy Shield WPF surface and the
/// presenter laser/spotlight overlay.
///
/// Cursor sampling deliberately uses GDI (DC pixel read of the desktop)
/// rather than Windows.Graphics.Capture inside our own process.
/// </summary>
public sealed class WinExtrasService : IDisposable
{
    // ------------------------------------------------------------------
    // DXVA2 hardware brightness (internal + external monitors over DDC/CI)
    // ------------------------------------------------------------------
    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint hMonitor, out uint pdwNumberOfPhysicalMonitors);

    /// <summary>
    /// The caller allocates the array with the count from GetNumberOfPhysicalMonitorsFromHMONITOR;
    /// each handle filled in must later go back through DestroyPhysicalMonitors.
    /// </summary>
    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetPhysicalMonitorsFromHMONITOR(nint hMonitor, uint dwPhysicalMonitorArraySize, [Out] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool DestroyPhysicalMonitors(uint dwPhysicalMonitorArraySize, [In] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetMonitorBrightness(nint hMonitor, out uint pdwMinimumBrightness, out uint pdwCurrentBrightness, out uint pdwMaximumBrightness);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool SetMonitorBrightness(nint hMonitor, uint dwNewBrightness);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hDC);

    /// <summary>
    /// Returns a COLORREF laid out as 0x00BBGGRR, which is why red is taken from the lowest byte
    /// further down.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern uint GetPixel(nint hdc, int nXPos, int nYPos);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;

    /// <summary>
    /// Shield windows currently shown, one per screen; read and changed only inside dispatcher
    /// closures.
    /// </summary>
    private readonly List<Window> _shieldWindows = new();
    private readonly object _lock = new();
    /// <summary>
    /// Fallback reported whenever a DDC/CI read or write fails; it starts at 0.75 until a real
    /// reading replaces it.
    /// </summary>
    private double _lastBrightness = 0.75;
    private volatile bool _shieldActive;
    private volatile bool _disposed;
    /// <summary>
    /// True only when the shield itself muted the host, so a restore never unmutes audio the user
    /// had muted beforehand.
    /// </summary>
    private bool _shieldMutedHost;
    private bool _prevHostMuteState;
    private WasapiAudioEngine? _mutedAudioEngine;

    // Frozen presenter-assist brushes — shared across the (dispatcher-confined) laser/spotlight windows.
    private static readonly SolidColorBrush LaserBrush = FreezeBrush(Color.FromArgb(230, 255, 59, 48));     // red #FF3B30
    private static readonly SolidColorBrush SpotlightBrush = FreezeBrush(Color.FromArgb(140, 255, 214, 10)); // amber #FFD60A

    /// <summary>
    /// Frozen brushes can't be changed afterwards and can be shared between WPF objects, so one
    /// instance serves every pointer window.
    /// </summary>
    private static SolidColorBrush FreezeBrush(Color c)
    {
        SolidColorBrush b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
    /// <summary>
    /// Created lazily on first non-hidden pointer update and reused; Hidden mode only hides it, and
    /// Teardown closes it.
    /// </summary>
    private Window? _laserWindow;
    private Ellipse? _laserDot;
    private MRPresenterPointerMode _lastLaserMode = MRPresenterPointerMode.Hidden;
    // Coalescing slot for the laser stream: each Dispatcher post would otherwise queue an
    // unbounded closure carrying the last position, so posting-faster-than-painting produced a
    // long catch-up trail after the finger moved on. Producers overwrite the latest position; at
    // most one dispatcher closure is in flight and it always applies the newest value.
    private MRPresenterPointerMode _pendingLaserMode = MRPresenterPointerMode.Hidden;
    /// <summary>
    /// 0 or 1, set with Interlocked: 1 means a pointer closure is already queued on the dispatcher.
    /// </summary>
    private int _laserDispatchPending;
    private float _pendingLaserX;
    private float _pendingLaserY;

    /// <summary>
    /// Move the laser/spotlight companion window onto the monitor that holds the frontmost
    /// (slideshow) window, so multi-display setups place the pointer on the deck's screen.
    /// Uses the primary monitor when there is no foreground window, and the primary screen
    /// bounds when the monitor can't be resolved. Always an O(1) GetForegroundWindow +
    /// MonitorFromWindow per packet — negligible cost at pointer packet rates. Never throws.
    /// </summary>
    private static (Win32Native.RECT Monitor, double Dpi) ResolveActivePresenterMonitor()
    {
        try
        {
            nint fg = Win32Native.GetForegroundWindow();
            // Without a foreground window, the point (0,0) is used because the primary monitor's
            // top-left corner sits at the desktop origin.
            nint monitor = fg != nint.Zero ? Win32Native.MonitorFromWindow(fg, Win32Native.MONITOR_DEFAULTTONEAREST) : MonitorFromPoint(new POINT { X = 0, Y = 0 }, 1);
            if (monitor != nint.Zero)
            {
                Win32Native.MONITORINFOEXW info = new Win32Native.MONITORINFOEXW { cbSize = Marshal.SizeOf<Win32Native.MONITORINFOEXW>() };
                if (Win32Native.GetMonitorInfoW(monitor, ref info) && info.rcMonitor.Width > 0 && info.rcMonitor.Height > 0)
                {
                    double dpi = 1.0;
                    // Example: a monitor at 144 effective DPI gives 144 / 96 = 1.5. A failed query
                    // or a value under 96 keeps 1.0.
                    if (Win32Native.GetDpiForMonitor(monitor, Win32Native.MDT_EFFECTIVE_DPI, out uint dpiX, out _) == 0 && dpiX >= 96)
                    {
                        // Scale the overlay by the effective DPI of the presenter's monitor so it
                        // keeps its size on HiDPI layouts.
                        dpi = Math.Clamp(dpiX / 96.0, 1.0, 4.0);
                    }
                    return (info.rcMonitor, dpi);
                }
            }
        }
        catch
        {
            // Fall through to the primary screen; the overlay must never throw into the pointer path.
        }
        // Used when the monitor lookup fails, returns a zero-sized rectangle or throws; if there
        // is no primary screen either, a fixed 1920 x 1080 rectangle at the origin is used.
        var b = Forms.Screen.PrimaryScreen?.Bounds ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
        return (new Win32Native.RECT { Left = b.Left, Top = b.Top, Right = b.Right, Bottom = b.Bottom }, 1.0);
    }

    // ------------------------------------------------------------------
    // Brightness
    // ------------------------------------------------------------------
    public (double Value, bool Applied) GetBrightness()
    {
        try
        {
            // Monitors that fail a step are skipped, so a display without DDC/CI support doesn't
            // block reading from the next one.
            foreach (nint monitor in EnumerateMonitorsPrimaryFirst())
            {
                if (monitor == nint.Zero || !GetNumberOfPhysicalMonitorsFromHMONITOR(monitor, out uint count) || count == 0)
                {
                    continue;
                }

                // The array is sized by the count just returned; the finally block below releases
                // exactly that many handles, even when a value is returned early.
                PHYSICAL_MONITOR[] physical = new PHYSICAL_MONITOR[count];
                if (!GetPhysicalMonitorsFromHMONITOR(monitor, count, physical))
                {
                    continue;
                }

                try
                {
                    // Prefer the first monitor answering with a real min/max
                    // range; this is the internal / primary panel in practice.
                    for (int i = 0; i < physical.Length; i++)
                    {
                        if (GetMonitorBrightness(physical[i].hPhysicalMonitor, out uint min, out uint cur, out uint max) && max > min)
                        {
                            // Example: min 0, max 100, cur 40 gives 0.4. The range is normalised
                            // because monitors report their own min and max.
                            double value = Math.Clamp((double)(cur - min) / (max - min), 0.0, 1.0);
                            _lastBrightness = value;
                            return (value, true);
                        }
                    }
                }
                finally
                {
                    DestroyPhysicalMonitors(count, physical);
                }
            }
        }
        catch
        {
            // Never let a miss throw into the caller; next read will retry.
        }

        // Reached when no physical monitor answered with max above min, or when something threw;
        // false tells the caller this is the cached value.
        return (_lastBrightness, false);
    }

    /// <summary>
    /// Every monitor the system reports, main monitor first when known. A monitor can
    /// *enumerate* without exposing a DDC/CI physical-monitor handle, so the write path
    /// (like the read path above) must keep walking the rest instead of stopping at the
    /// first enumerated one — notebook + docked-display setups list a handle-less panel
    /// first and would otherwise leave brightness silently unwritten.
    /// </summary>
    private static List<nint> EnumerateMonitorsPrimaryFirst()
    {
        List<nint> primary = new();
        List<nint> others = new(4);
        try
        {
            // The callback runs once per monitor; a monitor whose info can't be read is put in the
            // non-primary list rather than dropped.
            _ = Win32Native.EnumDisplayMonitors(nint.Zero, nint.Zero, (nint hMon, nint _, ref Win32Native.RECT _, nint _) =>
            {
                Win32Native.MONITORINFOEXW info = new Win32Native.MONITORINFOEXW { cbSize = Marshal.SizeOf<Win32Native.MONITORINFOEXW>() };
                if (Win32Native.GetMonitorInfoW(hMon, ref info) && (info.dwFlags & Win32Native.MONITORINFOF_PRIMARY) != 0)
                {
                    primary.Add(hMon);
                }
                else
                {
                    others.Add(hMon);
                }
                return true;
            }, nint.Zero);
        }
        catch
        {
            // Fall through to MonitorFromPoint below.
        }

        // Primary monitors come first, then the rest in enumeration order.
        primary.AddRange(others);
        // Used only when enumeration yielded nothing or threw, so callers still get the primary
        // monitor when it resolves.
        if (primary.Count == 0)
        {
            nint primaryMon = MonitorFromPoint(new POINT { X = 0, Y = 0 }, 1);
            if (primaryMon != nint.Zero)
            {
                primary.Add(primaryMon);
            }
        }
        return primary;
    }

    public (double Value, bool Applied) SetBrightness(double scalar)
    {
        // NaN or infinity is refused before clamping, since Math.Clamp passes NaN through and the
        // target arithmetic would then be meaningless.
        if (!double.IsFinite(scalar))
        {
            return (_lastBrightness, false);
        }
        scalar = Math.Clamp(scalar, 0.0, 1.0);

        bool applied = false;
        double? appliedValue = null;
        try
        {
            foreach (nint monitor in EnumerateMonitorsPrimaryFirst())
            {
                if (monitor == nint.Zero || !GetNumberOfPhysicalMonitorsFromHMONITOR(monitor, out uint count) || count == 0)
                {
                    continue;
                }

                PHYSICAL_MONITOR[] physical = new PHYSICAL_MONITOR[count];
                if (!GetPhysicalMonitorsFromHMONITOR(monitor, count, physical))
                {
                    continue;
                }

                try
                {
                    for (int i = 0; i < physical.Length; i++)
                    {
                        // Only the range is needed here; a monitor whose range can't be read is
                        // left untouched.
                        if (GetMonitorBrightness(physical[i].hPhysicalMonitor, out uint min, out uint _, out uint max) && max > min)
                        {
                            // Example: scalar 0.5 with min 0 and max 100 gives 50; with min 20 and
                            // max 80 it gives 20 + 30 = 50.
                            uint target = min + (uint)Math.Round(scalar * (max - min));
                            if (SetMonitorBrightness(physical[i].hPhysicalMonitor, target))
                            {
                                applied = true;
                                // Every monitor with a usable range is written, but the reported
                                // value comes from the first write that succeeded.
                                appliedValue ??= Math.Clamp((double)(target - min) / (max - min), 0.0, 1.0);
                            }
                        }
                    }
                }
                finally
                {
                    DestroyPhysicalMonitors(count, physical);
                }
            }
        }
        catch
        {
            // Same contract as GetBrightness: DDC/CI miss is normal, just report it.
        }

        // The cache changes only after a real write, so a failed attempt leaves the last known
        // value in place.
        if (applied && appliedValue is double appliedLevel)
        {
            _lastBrightness = appliedLevel;
        }
        return (applied && appliedValue is double v ? v : _lastBrightness, applied);
    }

    public (double Value, bool Applied) AdjustBrightness(double delta)
    {
        if (!double.IsFinite(delta))
        {
            return (_lastBrightness, false);
        }
        (double current, _) = GetBrightness();
        // The current level is the live reading, or the cached one if the read failed.
        // SetBrightness clamps the sum, so 0.95 + 0.1 gives 1.0.
        return SetBrightness(current + delta);
    }

    // ------------------------------------------------------------------
    // Cursor color sampling (Color Sniper)
    //
    // GDI desktop DC read rather than a capture of our own window — see the
    // class doc.
    // ------------------------------------------------------------------
    public EyedropperActionResponse SampleCursorColor(bool copyHex, WinClipboardService clipboard)
    {
        try
        {
            // A failure here returns the "cursor_unavailable" code instead of sampling an unknown
            // position.
            if (!GetCursorPos(out POINT pt))
            {
                return new EyedropperActionResponse(false, null, null, null, null, true, "cursor_unavailable");
            }

            int r = 0, g = 0, b = 0;
            bool sampled = false;

            // Fast path: DC pixel read on the desktop device context.
            if (pt.X >= 0 && pt.Y >= 0)
            {
                // A null window handle gives the DC for the whole screen. Negative coordinates, on
                // monitors left of or above the primary, skip this path and go straight to the
                // bitmap copy.
                nint hdc = GetDC(nint.Zero);
                if (hdc != nint.Zero)
                {
                    try
                    {
                        // Example: pixel 0x00336699 gives r 0x99, g 0x66 and b 0x33, so the hex
                        // becomes #996633.
                        uint pixel = GetPixel(hdc, pt.X, pt.Y);
                        // CLR_INVALID = 0xFFFFFFFF means out-of-bounds/protected.
                        if (pixel != 0xFFFFFFFF)
                        {
                            r = (int)(pixel & 0xFF);
                            g = (int)((pixel >> 8) & 0xFF);
                            b = (int)((pixel >> 16) & 0xFF);
                            sampled = true;
                        }
                    }
                    finally
                    {
                        // Released in finally because screen DCs come from a shared pool.
                        ReleaseDC(nint.Zero, hdc);
                    }
                }
            }

            // Fallback: copy the pixel under the cursor into a 1x1 bitmap.
            if (!sampled)
            {
                using Drawing.Bitmap bmp = new Drawing.Bitmap(1, 1, Drawing.Imaging.PixelFormat.Format32bppArgb);
                // CopyFromScreen takes desktop coordinates, so it also covers negative positions
                // and pixels GetPixel refused. If it throws, the catch below reports the exception
                // message.
                using (Drawing.Graphics gr = Drawing.Graphics.FromImage(bmp))
                {
                    gr.CopyFromScreen(pt.X, pt.Y, 0, 0, new Drawing.Size(1, 1), Drawing.CopyPixelOperation.SourceCopy);
                }
                Drawing.Color px = bmp.GetPixel(0, 0);
                r = px.R; g = px.G; b = px.B;
            }

            // Two uppercase hex digits per channel, in red, green, blue order, e.g. #FF3B30.
            string hex = $"#{r:X2}{g:X2}{b:X2}";
            if (copyHex)
            {
                // The clipboard is written before the response is built, so an exception from the
                // write turns the whole result into a failure.
                clipboard.WriteText(hex);
            }
            // The hex is returned alongside the separate channel values, whether or not it was
            // copied.
            return new EyedropperActionResponse(true, hex, r, g, b, true);
        }
        catch (Exception ex)
        {
            // Any exception, including ones from the bitmap fallback or the clipboard, becomes a
            // failed response carrying its message.
            return new EyedropperActionResponse(false, null, null, null, null, true, ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Privacy Shield — full-screen black WPF surface(s) on top of everything
    //
    // Esc is the single intentional, self-documented exit while the shield
    // is up. Host audio mute is best-effort via the existing host audio
    // engine and only touches state this service mutated itself.
    // ------------------------------------------------------------------
    public bool IsShieldActive => _shieldActive;

    /// <summary>
    /// Mute bookkeeping runs under _lock on the calling thread, and window work is posted to the
    /// dispatcher. Turning the shield off, or on without muteAudio, restores audio only if this
    /// service muted it.
    /// </summary>
    public void SetPrivacyShield(bool active, bool muteAudio, WasapiAudioEngine audio)
    {
        lock (_lock)
        {
            // Set before the dispatcher post, so a closure that runs later reads the newest state,
            // and rapid calls end in the last requested state.
            _shieldActive = active;

            if (active && muteAudio)
            {
                // Re-arming while the shield already muted the host must not overwrite the
                // remembered prior state with the muted one.
                if (!_shieldMutedHost)
                {
                    SystemVolumeState state = audio.GetVolumeState();
                    if (state.Available)
                    {
                        // The engine and prior state are remembered even when the host was already
                        // muted, but the mute flag is set only when this call actually mutes.
                        _prevHostMuteState = state.IsMuted;
                        _mutedAudioEngine = audio;
                        if (!state.IsMuted)
                        {
                            audio.SetVolume(null, true);
                            _shieldMutedHost = true;
                        }
                    }
                }
            }
            else
            {
                RestoreShieldMuteLocked();
            }
        }

        // If there is no running WPF application, no dispatcher exists and no windows are shown;
        // the mute change above still applies.
        _ = (System.Windows.Application.Current?.Dispatcher)?.BeginInvoke(new System.Action(() =>
        {
            // Tear any previous surface down first so re-arming while active
            // (or a rapid off/on) never leaves stale surfaces behind.
            foreach (Window old in _shieldWindows)
            {
                try
                {
                    old.Close();
                }
                catch
                {
                }
            }
            _shieldWindows.Clear();

            // Checked after the old windows close, so a closure queued by an earlier "on" call
            // turns into pure teardown if the shield was switched off or disposed in the meantime.
            if (!_shieldActive || _disposed)
            {
                return;
            }

            // One window per screen, so every display is covered, including secondary ones.
            foreach (Forms.Screen screen in Forms.Screen.AllScreens)
            {
                // Capture the monitor rect up front; the window is placed on it
                // through Win32 rather than through WPF's DPI-scaled properties.
                System.Drawing.Rectangle physBounds = screen.Bounds;

                // The placeholder position and size are overwritten by SetWindowPos with the
                // screen's physical bounds.
                Window w = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Topmost = true,
                    ShowInTaskbar = false,
                    Background = Brushes.Black,
                    Left = 0,
                    Top = 0,
                    Width = 100,
                    Height = 100,
                };

                // Full-screen the window via Win32 SetWindowPos — WPF
                // WindowState=Maximized lands on the *current* monitor at show
                // time, not an arbitrary one like Screen.AllScreens[1].
                w.SourceInitialized += (_, _) =>
                {
                    nint hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                    // Adds the tool-window style so the shield stays out of the taskbar and
                    // Alt+Tab.
                    SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW);
                    Win32Native.SetWindowPos(hwnd, Win32Native.HWND_TOPMOST, physBounds.Left, physBounds.Top, physBounds.Width, physBounds.Height, Win32Native.SWP_SHOWWINDOW);
                };

                // Esc reaches only the shield window that has keyboard focus, and passing false
                // for muteAudio ensures it never mutes again.
                w.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Escape)
                    {
                        // Route exit back through the same audio restore path
                        // SetPrivacyShield uses, instead of a bare flag flip.
                        SetPrivacyShield(false, false, audio);
                    }
                };

                w.Show();

                // SetWindowPos runs again after Show so the final placement is the physical screen
                // rectangle even if WPF changed the window's position or size while showing it.
                nint shownHwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                if (shownHwnd != nint.Zero)
                {
                    Win32Native.SetWindowPos(shownHwnd, Win32Native.HWND_TOPMOST, physBounds.Left, physBounds.Top, physBounds.Width, physBounds.Height, Win32Native.SWP_SHOWWINDOW);
                }

                // Tracked so the next SetPrivacyShield call or Teardown can close it.
                _shieldWindows.Add(w);
            }
        }));
    }

    // Must be called while holding _lock.
    private void RestoreShieldMuteLocked()
    {
        // Returns early when the shield never muted the host, leaving a mute the user set
        // beforehand untouched.
        if (!_shieldMutedHost)
        {
            return;
        }
        // Cleared before the restore call, so a restore that throws isn't retried on the next
        // call.
        _shieldMutedHost = false;

        WasapiAudioEngine? engine = _mutedAudioEngine;
        _mutedAudioEngine = null;
        try
        {
            // Writes back the state remembered when muting, which is false in practice because
            // muting only happens when the host was unmuted.
            engine?.SetVolume(null, _prevHostMuteState);
        }
        catch
        {
            // A restore miss on the remembered endpoint shouldn't take the
            // host down.
        }
    }

    // ------------------------------------------------------------------
    // Presenter laser / spotlight overlay
    //
    // The companion window is WS_EX_TRANSPARENT + WS_EX_NOACTIVATE so neither
    // pointer mode ever steals focus from the deck (or its W/L/arrow keys).
    // Hidden mode hides it so the overlay never lingers after the session.
    // ------------------------------------------------------------------
    public void UpdatePresenterPointer(MRPresenterPointerMode mode, float normX, float normY)
    {
        // Non-finite input is dropped entirely. Finite values are clamped to 0..1 below, so an
        // off-edge value pins the dot to the monitor edge.
        if (!float.IsFinite(normX) || !float.IsFinite(normY))
        {
            return;
        }
        // Without a WPF application there is nowhere to draw, so the update is discarded.
        Dispatcher? dispatcher = (System.Windows.Application.Current)?.Dispatcher;
        if (dispatcher is null || _disposed)
        {
            return;
        }

        // Locked so the dispatcher closure never reads an X from one update and a Y from another.
        lock (_lock)
        {
            _pendingLaserMode = mode;
            _pendingLaserX = Math.Clamp(normX, 0f, 1f);
            _pendingLaserY = Math.Clamp(normY, 0f, 1f);
        }
        // Only one closure in flight: a producer that posts while one is already queued just
        // updates the slot above, and the queued closure applies whatever is newest when it runs.
        if (Interlocked.CompareExchange(ref _laserDispatchPending, 1, 0) != 0)
        {
            return;
        }

        // Producers never block here; the latest values land in the slot, and at most one closure
        // is queued at a time.
        dispatcher.BeginInvoke(new System.Action(() =>
        {
            // Reset before reading the slot, so an update written after the read queues a fresh
            // closure and is not lost.
            Interlocked.Exchange(ref _laserDispatchPending, 0);
            if (_disposed)
            {
                return;
            }
            MRPresenterPointerMode mode;
            float normX;
            float normY;
            lock (_lock)
            {
                mode = _pendingLaserMode;
                normX = _pendingLaserX;
                normY = _pendingLaserY;
            }
            // Hidden keeps the window object and only hides it, so the next laser or spotlight
            // update shows it again.
            if (mode == MRPresenterPointerMode.Hidden)
            {
                // Hidden is cheap to re-show: avoid closing/reopening an HWND around every presentation.
                if (_laserWindow is not null && _laserWindow.IsVisible)
                {
                    try
                    {
                        _laserWindow.Hide();
                    }
                    catch
                    {
                        // No-op overlay teardown failure.
                    }
                }
                _lastLaserMode = MRPresenterPointerMode.Hidden;
                return;
            }

            if (_laserWindow is null)
            {
                Ellipse dot = new Ellipse
                {
                    Width = 22,
                    Height = 22,
                    Fill = LaserBrush,
                    Stroke = Brushes.White,
                    StrokeThickness = 1.5
                };
                // Transparent and hidden from the taskbar; it starts at 32 x 32, and SetWindowPos
                // below sets the real size and position.
                Window window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    Topmost = true,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    IsHitTestVisible = false, // input-transparent: presenter remote keeps targeting the real deck
                    Width = 32,
                    Height = 32,
                    Content = new Grid { Children = { dot } }
                };
                // The extended styles are added before the HWND is first shown, so the first Show
                // already can't take focus or receive clicks.
                window.SourceInitialized += (_, _) =>
                {
                    nint h = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                    // 0x08000000 = WS_EX_NOACTIVATE
                    SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | 0x08000000);
                };
                _laserDot = dot;
                _laserWindow = window;
            }

            // The brush is swapped only on a mode change, which avoids reassigning Fill for every
            // position packet.
            if (_laserDot is not null && _lastLaserMode != mode)
            {
                _laserDot.Fill = mode == MRPresenterPointerMode.Spotlight ? SpotlightBrush : LaserBrush;
                _lastLaserMode = mode;
            }
            // The window may have been hidden by an earlier Hidden update, or never shown if it
            // was just created.
            if (!_laserWindow.IsVisible)
            {
                _laserWindow.Show(); // NOACTIVATE is in effect from SourceInitialized, so no focus theft
            }

            // Size the overlay by the DPI of the monitor that hosts the deck and centre the dot
            // on the pointer by offsetting it by half its own size.
            (Win32Native.RECT monBounds, double dpi) = ResolveActivePresenterMonitor();
            // Example: dpi 1.5 gives size 48 and half 24; at dpi 1.0 the dot's window is 32
            // physical pixels.
            int size = Math.Max(WS_EX_TRANSPARENT, (int)Math.Round(32 * dpi));
            int half = size / 2;
            nint hwnd = new System.Windows.Interop.WindowInteropHelper(_laserWindow).Handle;
            if (hwnd != nint.Zero)
            {
                // Example: normX 0.5 on a monitor with Left 1920 and Width 2560 gives 1920 + 1280
                // - 16 = 3184 at dpi 1. This is recomputed for every update, so the dot follows
                // whichever monitor currently holds the foreground window.
                Win32Native.SetWindowPos(hwnd, Win32Native.HWND_TOPMOST,
                    monBounds.Left + (int)Math.Round(normX * monBounds.Width) - half,
                    monBounds.Top + (int)Math.Round(normY * monBounds.Height) - half,
                    size, size, Win32Native.SWP_SHOWWINDOW | Win32Native.SWP_NOACTIVATE);
            }
        }));
    }

    // ------------------------------------------------------------------
    private void Teardown()
    {
        // Runs on the dispatcher. Each window closes in its own try, so one failure doesn't leave
        // the others open.
        foreach (Window w in _shieldWindows)
        {
            try
            {
                w.Close();
            }
            catch
            {
                // Best-effort teardown.
            }
        }
        _shieldWindows.Clear();
        try
        {
            // Only the window reference is cleared; the dot reference is replaced when the next
            // window is created.
            _laserWindow?.Close();
        }
        catch
        {
            // Best-effort teardown.
        }
        _laserWindow = null;
    }

    /// <summary>
    /// Safe to call repeatedly: only the first call restores audio and queues the window teardown.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            // Set under _lock before anything else, so pointer and shield closures still queued
            // return without creating new windows.
            _disposed = true;
            _shieldActive = false;
            // Runs synchronously, so host audio is restored even if the dispatcher never runs the
            // teardown.
            RestoreShieldMuteLocked();
        }

        // Without a dispatcher the windows aren't closed here; only the flags and audio were
        // handled above.
        Dispatcher? dispatcher = (System.Windows.Application.Current)?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }
        // Avoid blocking shutdown on a dispatcher that may already have
        // drained; fire-and-forget teardown is fine.
        _ = dispatcher.BeginInvoke(new System.Action(() =>
        {
            // Queued behind any pending shield or pointer closures; those see _disposed and stop,
            // then this closes whatever windows exist.
            Teardown();
        }));
    }

    /// <summary>
    /// Matches the dxva2 layout: a handle followed by a fixed 128-character description, marshalled
    /// inline by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct PHYSICAL_MONITOR
    {
        public nint hPhysicalMonitor;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szPhysicalMonitorDescription;
    }

    /// <summary>
    /// Two 32-bit fields in declaration order, matching the Win32 POINT passed to MonitorFromPoint
    /// and filled by GetCursorPos.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }
}
