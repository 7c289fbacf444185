/*
 * Sends the phone's pointer, wheel, text and key input through SendInput. Pointer moves go through
 * WinCursorIntegrator, wheel and pinch through WinScrollIntegrator and WinMagnifyIntegrator. Mac
 * key combo strings resolve to Windows virtual keys in ResolveKeyComboSpec. Each send is reported
 * to WinUipiBlockTracker, so a send that an elevated foreground window drops shows as blocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

public sealed class WinInputEngine : IDisposable
{
    public readonly record struct KeyComboSpec(ushort? MainKey, int[] Modifiers, string? WindowAction, bool IsNoOp);

    private const ushort VK_LSHIFT = 0xA0, VK_LCONTROL = 0xA2, VK_LMENU = 0xA4, VK_LWIN = 0x5B;

    /// <summary>Mac combos whose Windows meaning is another key, not the same key with Ctrl.</summary>
    private static readonly Dictionary<string, KeyComboSpec> MacComboMap = new(StringComparer.Ordinal)
    {
        ["cmd+shift+z"] = new((ushort)'Y', [VK_LCONTROL], null, false),
        ["cmd+left"] = new(0x24, [], null, false),
        ["cmd+right"] = new(0x23, [], null, false),
        ["cmd+m"] = new(null, [], "minimize", false),
        ["cmd+h"] = new(0x28, [VK_LWIN], null, false),
        ["opt+cmd+h"] = new(0x24, [VK_LWIN], null, false),
        ["cmd+backspace"] = new(0x2E, [], null, false),
        ["cmd+`"] = new(0x1B, [VK_LMENU], null, false),
        ["cmd+shift+`"] = new(0x1B, [VK_LMENU, VK_LSHIFT], null, false),
        ["ctrl+cmd+d"] = new(null, [], null, true),
    };

    private static readonly Dictionary<string, ushort> KeyNames = new(StringComparer.Ordinal)
    {
        ["return"] = 0x0D, ["enter"] = 0x0D, ["tab"] = 0x09, ["space"] = 0x20, ["escape"] = 0x1B, ["esc"] = 0x1B,
        ["delete"] = 0x2E, ["backspace"] = 0x08, ["left"] = 0x25, ["up"] = 0x26, ["right"] = 0x27, ["down"] = 0x28,
        ["home"] = 0x24, ["end"] = 0x23, ["pageup"] = 0x21, ["pagedown"] = 0x22,
        ["+"] = 0xBB, ["="] = 0xBB, ["-"] = 0xBD, [","] = 0xBC, ["."] = 0xBE, ["/"] = 0xBF, [";"] = 0xBA,
        ["'"] = 0xDE, ["["] = 0xDB, ["]"] = 0xDD, ["\\"] = 0xDC, ["`"] = 0xC0,
        ["media_play_pause"] = 0xB3, ["media_next"] = 0xB0, ["media_prev"] = 0xB1,
        ["volume_up"] = 0xAF, ["volume_down"] = 0xAE, ["volume_mute"] = 0xAD,
    };

    public static int NativeInputStructSize => Marshal.SizeOf<Win32Native.INPUT>();

    private readonly WinWindowManager _windowManager;
    private readonly WinUipiBlockTracker _uipi = new();
    private readonly WinCursorIntegrator _cursor = new();
    private readonly WinScrollIntegrator _scroll = new();
    private readonly WinMagnifyIntegrator _magnify = new();
    private readonly bool[] _held = new bool[3];
    private readonly object _sendLock = new();

    public WinInputEngine(WinWindowManager windowManager)
    {
        _windowManager = windowManager;
    }

    public WinHeadlessCursorGuard? HeadlessCursorGuard { get; set; }
    public event Action? UipiBlockedChanged;

    public bool IsRunningElevated { get; } = OperatingSystem.IsWindows()
        && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    public bool IsInputBlockedByUipi => _uipi.IsBlocked;
    /// <summary>The cursor scale of the monitor the last move started on.</summary>
    public double DisplayScale { get; private set; } = 1.0;
    public string UipiBlockedAppName => _uipi.BlockedAppName;

    /// <summary>Re-reads the foreground window and its elevation.</summary>
    public void RefreshUipiStatus()
    {
        var fg = _windowManager.GetForegroundInfo();
        bool elevated = fg.Hwnd != nint.Zero && Win32Native.IsProcessElevated((uint)fg.Pid);
        if (_uipi.UpdateForeground(fg.Hwnd, elevated, fg.AppName, IsRunningElevated)) UipiBlockedChanged?.Invoke();
    }

    public void Move(float dx, float dy, ushort dtMs)
    {
        HeadlessCursorGuard?.OnPointerInput();
        Win32Native.SystemParametersInfoW(Win32Native.SPI_GETMOUSESPEED, 0, out uint speed, 0);
        DisplayScale = Win32Native.GetCursorPos(out var at) ? DisplayScaleAt(at) : 1.0;
        if (!_cursor.StepRelative(dx, dy, dtMs, null, DisplayScale, WinCursorPhysics.WindowsMouseSpeedMultiplier((int)speed),
                Environment.TickCount64, out int relX, out int relY)) return;
        Send([Mouse(Win32Native.MOUSEEVENTF_MOVE, relX, relY, 0)]);
    }

    /// <summary>The cursor scale of the monitor nearest the point; 1.0 when the monitor cannot be read.</summary>
    private static double DisplayScaleAt(Win32Native.POINT pt)
    {
        var monitor = Win32Native.MonitorFromPoint(pt, Win32Native.MONITOR_DEFAULTTONEAREST);
        var info = new Win32Native.MONITORINFOEXW { cbSize = Marshal.SizeOf<Win32Native.MONITORINFOEXW>() };
        if (monitor == nint.Zero || !Win32Native.GetMonitorInfoW(monitor, ref info)) return 1.0;
        uint dpi = Win32Native.GetDpiForMonitor(monitor, Win32Native.MDT_EFFECTIVE_DPI, out uint dpiX, out _) == 0 ? dpiX : 96;
        return WinCursorPhysics.ComputeDisplayCursorScale(dpi, info.rcMonitor.Width, info.rcMonitor.Height);
    }

    public void Button(MRMouseButton button, MRButtonAction action, byte clickState)
    {
        var (down, up) = ButtonFlags(button);
        int i = (int)button;
        if (action == MRButtonAction.Down)
        {
            _held[i] = Send([Mouse(down, 0, 0, 0)]) == 1;
        }
        else if (_held[i])
        {
            _held[i] = Send([Mouse(up, 0, 0, 0)]) != 1;
        }
        else if (clickState > 0)
        {
            _held[i] = ExecuteClickSequence(false, down, up, arr => Send(arr)).stuck;
        }
    }

    public void Scroll(float dx, float dy, MRScrollPhase phase, MRScrollPhase momentum)
    {
        Win32Native.SystemParametersInfoW(Win32Native.SPI_GETWHEELSCROLLLINES, 0, out uint lines, 0);
        Win32Native.SystemParametersInfoW(Win32Native.SPI_GETWHEELSCROLLCHARS, 0, out uint chars, 0);
        if (!_scroll.Step(dx, dy, phase, momentum, lines, chars, out int wheelX, out int wheelY, Environment.TickCount64)) return;
        var inputs = new List<Win32Native.INPUT>(2);
        if (wheelY != 0) inputs.Add(Mouse(Win32Native.MOUSEEVENTF_WHEEL, 0, 0, wheelY));
        if (wheelX != 0) inputs.Add(Mouse(Win32Native.MOUSEEVENTF_HWHEEL, 0, 0, wheelX));
        if (inputs.Count > 0) Send(inputs.ToArray());
    }

    /// <summary>Pinch steps become Ctrl + wheel, the zoom gesture Windows apps know.</summary>
    public void Magnify(float delta, MRScrollPhase phase)
    {
        int step = _magnify.Step(delta, phase, Environment.TickCount64);
        if (step == 0) return;
        Send([Key(VK_LCONTROL, false), Mouse(Win32Native.MOUSEEVENTF_WHEEL, 0, 0, step), Key(VK_LCONTROL, true)]);
    }

    /// <summary>Moves the foreground window by the scaled drag delta.</summary>
    public void DragWindow(float dx, float dy, float scale)
    {
        var hwnd = Win32Native.GetForegroundWindow();
        if (hwnd == nint.Zero || !Win32Native.GetWindowRect(hwnd, out var r)) return;
        Win32Native.SetWindowPos(hwnd, nint.Zero, r.Left + (int)Math.Round(dx * scale), r.Top + (int)Math.Round(dy * scale), 0, 0,
            Win32Native.SWP_NOSIZE | Win32Native.SWP_NOZORDER | Win32Native.SWP_NOACTIVATE);
    }

    public void TypeDelta(ushort backspaces, string text, bool pressReturn)
    {
        for (int i = 0; i < backspaces; i++) Send([Key(0x08, false), Key(0x08, true)]);
        foreach (var batch in BuildUnicodeInputBatches(text, 64)) Send(batch.ToArray());
        if (pressReturn) Send([Key(0x0D, false), Key(0x0D, true)]);
    }

    public void PasteCommand() => KeyCombo("cmd+v");

    public void KeyCombo(string combo, int repeat = 1)
    {
        var spec = ResolveKeyComboSpec(combo);
        if (spec.WindowAction == "minimize")
        {
            Win32Native.ShowWindow(Win32Native.GetForegroundWindow(), Win32Native.SW_MINIMIZE);
            return;
        }
        if (spec.IsNoOp || spec.MainKey is not ushort main) return;
        for (int n = 0; n < Math.Max(1, repeat); n++)
        {
            var inputs = new List<Win32Native.INPUT>();
            foreach (var m in spec.Modifiers) inputs.Add(Key((ushort)m, false));
            inputs.Add(Key(main, false));
            inputs.Add(Key(main, true));
            for (int i = spec.Modifiers.Length - 1; i >= 0; i--) inputs.Add(Key((ushort)spec.Modifiers[i], true));
            Send(inputs.ToArray());
        }
    }

    /// <summary>Reads the focused control of the foreground thread, as far as window classes tell.</summary>
    public EditableCheckResponse ProbeEditable()
    {
        var fg = _windowManager.GetForegroundInfo();
        if (fg.Hwnd == nint.Zero) return new EditableCheckResponse(false, false, false, "", 0, "", null, "no foreground window");
        var info = new Win32Native.GUITHREADINFO { cbSize = Marshal.SizeOf<Win32Native.GUITHREADINFO>() };
        uint tid = Win32Native.GetWindowThreadProcessId(fg.Hwnd, out _);
        Win32Native.GetGUIThreadInfo(tid, ref info);
        var focus = info.hwndFocus != nint.Zero ? info.hwndFocus : fg.Hwnd;
        var sb = new StringBuilder(96);
        Win32Native.GetClassNameW(focus, sb, sb.Capacity);
        int style = Win32Native.GetWindowLong(focus, Win32Native.GWL_STYLE);
        var kind = ClassifyNativeControlClass(sb.ToString(), style, false, true);
        bool editable = info.hwndCaret != nint.Zero || kind is MRCursorTerrainKind.IBeam or MRCursorTerrainKind.IBeamVertical;
        bool secure = sb.ToString().Equals("Edit", StringComparison.OrdinalIgnoreCase) && (style & 0x20) != 0; // ES_PASSWORD
        return new EditableCheckResponse(true, editable, false, editable ? "text" : "window", fg.Pid, fg.AppName, fg.BundleId, null, secure);
    }

    public void Dispose()
    {
        for (int i = 0; i < _held.Length; i++)
        {
            if (_held[i]) Send([Mouse(ButtonFlags((MRMouseButton)i).up, 0, 0, 0)]);
        }
    }

    public static KeyComboSpec ResolveKeyComboSpec(string combo)
    {
        string spec = combo.Trim().ToLowerInvariant();
        if (MacComboMap.TryGetValue(spec, out var mapped)) return mapped;
        string key;
        string[] mods;
        if (spec.EndsWith("++", StringComparison.Ordinal) || spec == "+")
        {
            key = "+";
            mods = spec.Length > 2 ? spec[..^2].Split('+') : [];
        }
        else
        {
            var parts = spec.Split('+');
            key = parts[^1];
            mods = parts[..^1];
        }

        var modifiers = new List<int>();
        foreach (var m in mods)
        {
            ushort vk = m switch
            {
                "cmd" or "command" or "ctrl" or "control" => VK_LCONTROL,
                "opt" or "option" or "alt" => VK_LMENU,
                "shift" => VK_LSHIFT,
                "win" => VK_LWIN,
                _ => 0,
            };
            if (vk != 0 && !modifiers.Contains(vk)) modifiers.Add(vk);
        }

        ushort? main = KeyNames.TryGetValue(key, out var named) ? named
            : key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]) ? char.ToUpperInvariant(key[0])
            : key.Length is 2 or 3 && key[0] == 'f' && int.TryParse(key[1..], out int f) && f is >= 1 and <= 24 ? (ushort)(0x6F + f)
            : null;
        return new KeyComboSpec(main, modifiers.ToArray(), null, main is null);
    }

    /// <summary>
    /// Splits text into SendInput batches of at most maxEvents events. Each UTF-16 unit gives a
    /// key-down and a key-up; a surrogate pair sends both downs then both ups and never splits.
    /// </summary>
    public static List<List<Win32Native.INPUT>> BuildUnicodeInputBatches(string text, int maxEvents)
    {
        var batches = new List<List<Win32Native.INPUT>>();
        var current = new List<Win32Native.INPUT>();
        for (int i = 0; i < text.Length; i++)
        {
            bool pair = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
            var units = pair ? new[] { text[i], text[++i] } : new[] { text[i] };
            if (current.Count + units.Length * 2 > maxEvents && current.Count > 0)
            {
                batches.Add(current);
                current = new List<Win32Native.INPUT>();
            }
            foreach (var u in units) current.Add(Unicode(u, false));
            foreach (var u in units) current.Add(Unicode(u, true));
        }
        if (current.Count > 0) batches.Add(current);
        return batches;
    }

    /// <summary>
    /// Sends a click as one down/up pair. When the button is believed stuck, a lone up goes first.
    /// A pair that is cut short gets a second up; if that fails too the button is stuck.
    /// </summary>
    public static (uint size, bool downSkipped, bool upCalled, bool stuck) ExecuteClickSequence(
        bool stuck, uint downFlag, uint upFlag, Func<Win32Native.INPUT[], uint> send)
    {
        bool downSkipped = stuck && send([Mouse(upFlag, 0, 0, 0)]) == 1;
        uint size = send([Mouse(downFlag, 0, 0, 0), Mouse(upFlag, 0, 0, 0)]);
        if (size == 2) return (size, downSkipped, false, false);
        bool released = send([Mouse(upFlag, 0, 0, 0)]) == 1;
        return (size, downSkipped, true, !released);
    }

    /// <summary>Terrain kind of a native child control, from its window class and style.</summary>
    public static MRCursorTerrainKind ClassifyNativeControlClass(string className, int style, bool allowPointer, bool allowText)
    {
        string cls = className.ToLowerInvariant();
        if (allowText && (cls == "edit" || cls.StartsWith("richedit", StringComparison.Ordinal) || cls == "combobox"))
            return MRCursorTerrainKind.IBeamVertical;
        if (!allowPointer) return MRCursorTerrainKind.None;
        if (cls == "button") return (style & 0xF) == 7 ? MRCursorTerrainKind.None : MRCursorTerrainKind.Pointer; // BS_GROUPBOX
        return cls is "syslink" or "systabcontrol32" or "msctls_trackbar32" or "msctls_updown32" or "syslistview32" or "systreeview32"
            ? MRCursorTerrainKind.Pointer
            : MRCursorTerrainKind.None;
    }

    /// <summary>FNV-1a 64 over process id and window handle.</summary>
    public static ulong ComputeNativeControlKey(uint pid, nint hwnd)
    {
        ulong hash = 14695981039346656037UL;
        foreach (var b in BitConverter.GetBytes((ulong)pid).Concat(BitConverter.GetBytes((long)hwnd)))
            hash = (hash ^ b) * 1099511628211UL;
        return hash;
    }

    private uint Send(Win32Native.INPUT[] inputs)
    {
        lock (_sendLock)
        {
            uint sent = Win32Native.SendInput((uint)inputs.Length, inputs, NativeInputStructSize);
            var fg = _windowManager.GetForegroundInfo();
            bool elevated = fg.Hwnd != nint.Zero && Win32Native.IsProcessElevated((uint)fg.Pid);
            if (_uipi.RecordSendOutcome(sent, (uint)inputs.Length, IsRunningElevated, fg.Hwnd, elevated, fg.AppName,
                    Environment.TickCount64, (uint)Environment.TickCount, false, 0, false, 0, 0, false, out _))
                UipiBlockedChanged?.Invoke();
            return sent;
        }
    }

    internal static (uint down, uint up) ButtonFlags(MRMouseButton button) => button switch
    {
        MRMouseButton.Right => (0x0008u, 0x0010u),
        MRMouseButton.Middle => (0x0020u, 0x0040u),
        _ => (0x0002u, 0x0004u),
    };

    internal static Win32Native.INPUT Mouse(uint flags, int dx, int dy, int data) => new()
    {
        type = Win32Native.INPUT_MOUSE,
        U = new Win32Native.InputUnion { mi = new Win32Native.MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } },
    };

    internal static Win32Native.INPUT Key(ushort vk, bool up) => new()
    {
        type = Win32Native.INPUT_KEYBOARD,
        U = new Win32Native.InputUnion { ki = new Win32Native.KEYBDINPUT { wVk = vk, dwFlags = up ? Win32Native.KEYEVENTF_KEYUP : 0 } },
    };

    private static Win32Native.INPUT Unicode(char unit, bool up) => new()
    {
        type = Win32Native.INPUT_KEYBOARD,
        U = new Win32Native.InputUnion
        {
            ki = new Win32Native.KEYBDINPUT { wScan = unit, dwFlags = Win32Native.KEYEVENTF_UNICODE | (up ? Win32Native.KEYEVENTF_KEYUP : 0) },
        },
    };
}
