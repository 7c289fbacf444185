/*
 * Wraps a few Win32 calls: a computer name with a fallback, a check of whether the input desktop
 * is the normal user desktop, and lock or sleep requests that return a success flag with error
 * text.
 */
using System.Text;
using HiddenPadWin.Protocol;


namespace HiddenPadWin.Native;

/// <summary>
/// PC host name, input desktop detection, lock/sleep actions.
/// </summary>
public static class PowerAndSystemService
{
    private const uint DESKTOP_READOBJECTS = 0x0001;
    private const int UOI_NAME = 2;

    public static string ComputerName()
    {
        if (!string.IsNullOrWhiteSpace(Environment.MachineName))
            return Environment.MachineName;
        return "Windows PC";
    }

    public static MRSessionMode DetectSessionMode()
    {
        IntPtr desk = Win32Native.OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        // Failing to open the input desktop is treated as Locked.
        if (desk == IntPtr.Zero)
            return MRSessionMode.Locked;
        try
        {
            var sb = new StringBuilder(64);
            // The size argument is in bytes, twice the 64-character UTF-16 buffer. If the name
            // query fails the result is still Desktop, and any name other than Default means
            // Locked.
            if (Win32Native.GetUserObjectInformationW(desk, UOI_NAME, sb, sb.Capacity * 2, out _))
            {
                string name = sb.ToString();
                if (!name.Equals("Default", StringComparison.OrdinalIgnoreCase))
                    return MRSessionMode.Locked;
            }
            return MRSessionMode.Desktop;
        }
        finally
        {
            Win32Native.CloseDesktop(desk);
        }
    }

    public static (bool Ok, string? Error) PerformPowerAction(string action)
    {
        // Action names are trimmed and case-insensitive, so " Lock " works; a null action throws
        // when Trim is called.
        switch (action.Trim().ToLowerInvariant())
        {
            case "lock":
                return Win32Native.LockWorkStation() ? (true, null) : (false, "LockWorkStation failed");
            case "sleep":
                return Win32Native.SetSuspendState(false, false, false) ? (true, null) : (false, "SetSuspendState failed");
            default:
                return (false, "unknown power action");
        }
    }
}
