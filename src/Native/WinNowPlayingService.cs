/*
 * Stand-in for the now-playing reader. Windows reports the playing media through the WinRT
 * GlobalSystemMediaTransportControlsSessionManager, which this build (net10.0-windows, no WinRT
 * projection) cannot reach, so FetchStatus answers that no media session is readable. Play/pause,
 * next and previous still work: the HTTP route sends the media keys through WinInputEngine.
 */
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

public sealed class WinNowPlayingService
{
    public NowPlayingStatus FetchStatus(bool includeArtwork, string? etag) =>
        new(true, false, false, "", "", "", "", 0, 0, null, null, "media_session_unavailable");
}
