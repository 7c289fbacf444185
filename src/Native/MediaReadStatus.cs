/*
 * Outcome of reading a media or file item for a device.
 */
namespace HiddenPadWin.Native;

public enum MediaReadStatus
{
    Ok,
    NotFound,
    TooLarge
}
