/*
 * Reports whether any command-line argument matches, ignoring case, either of two retired admin
 * auto-start switches; nothing else is done with them.
 */
using Microsoft.Win32;

namespace HiddenPadWin.Core;

/// <summary>
/// Recognises retired admin auto-start command-line switches.
/// </summary>
public static class WinAutoStartService
{
    public static bool IsRetiredRequest(string[] args)
    {
        return Array.Exists(args, a =>
            a.Equals("--install-admin-autostart", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--register-admin-autostart", StringComparison.OrdinalIgnoreCase));
    }
}
