/*
 * Immutable value holding a foreground app's process id, names, title and window handle.
 */
namespace HiddenPadWin.Native;

public readonly record struct ForegroundAppSnapshot(
    int Pid,
    string AppName,
    string BundleId,
    string WindowTitle,
    nint Hwnd);
