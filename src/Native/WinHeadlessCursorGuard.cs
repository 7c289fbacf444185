/*
 * On a PC with no mouse attached Windows hides the pointer, so input from the phone moves an
 * invisible cursor. While enabled, the guard checks on pointer input whether the cursor is
 * suppressed and, if so, sets it to where it already is, which makes Windows draw it.
 */
using System.Runtime.InteropServices;

namespace HiddenPadWin.Native;

public sealed class WinHeadlessCursorGuard : IDisposable
{
    private const int CURSOR_SHOWING = 0x1;

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    public WinHeadlessCursorGuard(bool enabled)
    {
        Enabled = enabled;
    }

    public bool Enabled { get; set; }

    public void OnPointerInput()
    {
        if (!Enabled) return;
        var info = new Win32Native.CURSORINFO { cbSize = Marshal.SizeOf<Win32Native.CURSORINFO>() };
        if (Win32Native.GetCursorInfo(ref info) && (info.flags & CURSOR_SHOWING) == 0)
            SetCursorPos(info.ptScreenPos.X, info.ptScreenPos.Y);
    }

    public void Dispose() => Enabled = false;
}
