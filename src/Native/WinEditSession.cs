/*
 * Edit mode for the focused text field. StrictEdit signals are read from the foreground window and
 * its focused control, and a session may begin only when the verdict finds a plain, enabled,
 * writable, non-password text control of the foreground window on the unlocked desktop, not
 * blocked by UIPI and not this app's own window. Each step grows or shrinks a selection to the left
 * of the caret (shift+left / shift+right), so the field shows live what would be deleted; ending
 * with commit deletes the selection, ending without it collapses the selection back to where the
 * caret stood (the live restore). Generation numbers and step sequences fence stale requests. Edit
 * actions are the field's editing keys, optionally bound to the running session.
 */
using System.Runtime.InteropServices;
using System.Text;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

public sealed class WinEditSession
{
    private const string Capability = "native_selection";
    private static readonly Dictionary<string, string> ActionCombos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["undo"] = "cmd+z", ["redo"] = "cmd+shift+z", ["select_all"] = "cmd+a",
        ["copy"] = "cmd+c", ["cut"] = "cmd+x", ["paste"] = "cmd+v",
    };

    private readonly WinInputEngine _input;
    private readonly WinWindowManager _windows;
    private readonly object _lock = new();
    private string? _sessionId;
    private ulong _generation;
    private ulong _lastStepSeq;
    private int _selected;
    private nint _focus;

    public WinEditSession(WinInputEngine input, WinWindowManager windows)
    {
        _input = input;
        _windows = windows;
    }

    /// <summary>The first failing condition names the rejection; a fresh, plain, writable focused field is eligible.</summary>
    public static StrictEditVerdict Evaluate(StrictEditSignals s) =>
        !s.IsDesktopSession ? new(false, "session_locked")
        : s.IsUipiBlocked ? new(false, "uipi_blocked")
        : s.IsOwnWindow ? new(false, "own_window")
        : !s.HasFocusedControl ? new(false, "no_focused_control")
        : !s.IsSameWindowAndProcess ? new(false, "focus_outside_foreground")
        : !s.IsFocusedControlEnabled ? new(false, "control_disabled")
        : !s.IsFocusedControlEditable ? new(false, "not_editable")
        : s.IsFocusedControlReadOnly ? new(false, "read_only")
        : s.IsFocusedControlPassword ? new(false, "password_field")
        : s.IsCursorIBeam && !s.CursorHitsFocusedControl ? new(false, "pointer_on_other_field")
        : !s.IsSignalFresh ? new(false, "stale_signals")
        : new(true, null);

    public EditSessionBeginResponse Begin(EditSessionBeginRequest request)
    {
        var (signals, focus) = ReadSignals();
        var verdict = Evaluate(signals);
        lock (_lock)
        {
            if (!verdict.Eligible) return new(false, false, Capability, null, _generation, verdict.RejectionReason);
            _sessionId = Convert.ToHexString(Guid.NewGuid().ToByteArray())[..16].ToLowerInvariant();
            _generation++;
            _lastStepSeq = 0;
            _selected = 0;
            _focus = focus;
            return new(true, true, Capability, _sessionId, _generation);
        }
    }

    /// <summary>A negative delta selects that many more characters to the left, a positive one gives them back.</summary>
    public EditSessionStepResponse Step(EditSessionStepRequest request)
    {
        lock (_lock)
        {
            if (_sessionId is null || request.SessionId != _sessionId || request.Generation != _generation)
                return new(false, false, false, _selected, _selected == 0, "no_such_session");
            if (request.StepSeq <= _lastStepSeq)
                return new(true, false, true, _selected, _selected == 0, "stale_step");
            _lastStepSeq = request.StepSeq;
            if (ReadFocus().Focus != _focus)
            {
                _sessionId = null;
                return new(false, false, false, _selected, _selected == 0, "focus_changed");
            }
            int target = Math.Max(0, _selected - request.Delta);
            int change = target - _selected;
            if (change > 0) _input.KeyCombo("shift+left", change);
            else if (change < 0) _input.KeyCombo("shift+right", -change);
            _selected = target;
            return new(true, change != 0, true, _selected, _selected == 0);
        }
    }

    /// <summary>Commit deletes the selected text; otherwise the selection collapses back to the caret's place.</summary>
    public EditSessionEndResponse End(EditSessionEndRequest request)
    {
        lock (_lock)
        {
            if (_sessionId is null || request.SessionId != _sessionId || request.Generation != _generation)
                return new(false, false, false);
            bool commit = request.Commit && _selected > 0;
            if (_selected > 0) _input.KeyCombo(commit ? "backspace" : "right");
            _sessionId = null;
            _selected = 0;
            return new(true, commit);
        }
    }

    /// <summary>
    /// Runs an editing key in the focused field. With require_binding the request must name the
    /// running session (token and generation); an ineligible field answers smart_zoom when the
    /// phone allows that fallback, otherwise rejected.
    /// </summary>
    public EditActionResponse Action(EditActionRequest request)
    {
        lock (_lock)
        {
            bool editMode = _sessionId is not null;
            if (request.RequireBinding && (!editMode || request.BindingToken != _sessionId || request.BindingGeneration != _generation))
                return new(false, "rejected", editMode, _generation, "binding_mismatch", _sessionId);
            if (!ActionCombos.TryGetValue(request.Action ?? "", out var combo))
                return new(false, "unsupported", editMode, _generation, "unknown_action", _sessionId);
            var verdict = Evaluate(ReadSignals().Signals);
            if (!verdict.Eligible)
                return request.AllowSmartZoomFallback
                    ? new(true, "smart_zoom", editMode, _generation, verdict.RejectionReason, _sessionId)
                    : new(false, "rejected", editMode, _generation, verdict.RejectionReason, _sessionId);
            _input.KeyCombo(combo);
            return new(true, "performed", editMode, _generation, null, _sessionId);
        }
    }

    /// <summary>Reads the signals on Windows; elsewhere nothing is readable and the desktop counts as locked.</summary>
    private (StrictEditSignals Signals, nint Focus) ReadSignals()
    {
        if (!OperatingSystem.IsWindows()) return (default, 0);
        var (fg, focus) = ReadFocus();
        Win32Native.GetWindowThreadProcessId(focus, out uint focusPid);
        var cls = new StringBuilder(96);
        Win32Native.GetClassNameW(focus, cls, cls.Capacity);
        int style = Win32Native.GetWindowLong(focus, Win32Native.GWL_STYLE);
        bool plainEdit = cls.ToString().Equals("Edit", StringComparison.OrdinalIgnoreCase) || cls.ToString().StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase);
        var editable = _input.ProbeEditable();
        _input.RefreshUipiStatus();
        var cursor = new Win32Native.CURSORINFO { cbSize = Marshal.SizeOf<Win32Native.CURSORINFO>() };
        bool hasCursor = Win32Native.GetCursorInfo(ref cursor);
        bool ibeam = hasCursor && cursor.hCursor == LoadCursorW(0, 32513); // IDC_IBEAM
        bool hitsFocus = hasCursor && focus != 0 && Win32Native.WindowFromPoint(cursor.ptScreenPos) == focus;
        return (new StrictEditSignals(
            PowerAndSystemService.DetectSessionMode() == MRSessionMode.Desktop,
            _input.IsInputBlockedByUipi,
            fg.Pid == Environment.ProcessId,
            ibeam,
            focus != 0,
            hitsFocus,
            focus != 0 && Win32Native.GetAncestor(focus, 2) == fg.Hwnd && focusPid == (uint)fg.Pid, // GA_ROOT
            focus != 0 && Win32Native.IsWindowEnabled(focus),
            editable.Editable,
            plainEdit && (style & 0x0800) != 0, // ES_READONLY
            editable.Secure == true), focus);
    }

    /// <summary>The foreground window and its thread's focused control (0 when none or off Windows).</summary>
    private (ForegroundAppSnapshot Foreground, nint Focus) ReadFocus()
    {
        if (!OperatingSystem.IsWindows()) return (default, 0);
        var fg = _windows.GetForegroundInfo();
        var info = new Win32Native.GUITHREADINFO { cbSize = Marshal.SizeOf<Win32Native.GUITHREADINFO>() };
        Win32Native.GetGUIThreadInfo(Win32Native.GetWindowThreadProcessId(fg.Hwnd, out _), ref info);
        return (fg, info.hwndFocus);
    }

    [DllImport("user32.dll")]
    private static extern nint LoadCursorW(nint hInstance, int lpCursorName);
}
