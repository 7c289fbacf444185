/*
 * Reads what is playing from Windows' media session manager (the WinRT
 * GlobalSystemMediaTransportControlsSessionManager of the Windows SDK projection): the current
 * session's title, artist, album, source app, playback state, duration and position, and, when
 * asked, its artwork as base64 with a short hash. A client that sends the hash it already holds
 * gets the hash back without the bytes. Play/pause, next and previous are media keys that the
 * HTTP route sends through WinInputEngine.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using HiddenPadWin.Protocol;
using Windows.Media.Control;

namespace HiddenPadWin.Native;

public sealed class WinNowPlayingService
{
    private const int WinRtTimeoutMs = 1500;
    private GlobalSystemMediaTransportControlsSessionManager? _manager;

    public NowPlayingStatus FetchStatus(bool includeArtwork, string? etag)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
            return new(false, false, false, "", "", "", "", 0, 0, null, null, "media_session_unavailable");
        try { return ReadSession(includeArtwork, etag); }
        catch (Exception ex) { return new(false, false, false, "", "", "", "", 0, 0, null, null, ex.Message); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private NowPlayingStatus ReadSession(bool includeArtwork, string? etag)
    {
        _manager ??= Wait(GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask());
        var session = _manager.GetCurrentSession();
        if (session is null) return new(true, false, false, "", "", "", "", 0, 0);
        var props = Wait(session.TryGetMediaPropertiesAsync().AsTask());
        var playback = session.GetPlaybackInfo();
        var timeline = session.GetTimelineProperties();
        bool playing = playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        double duration = Math.Max(0, (timeline.EndTime - timeline.StartTime).TotalSeconds);
        // The position is as of LastUpdatedTime; while playing it has moved on since.
        double elapsed = (timeline.Position - timeline.StartTime).TotalSeconds
                         + (playing ? Math.Max(0, (DateTimeOffset.UtcNow - timeline.LastUpdatedTime).TotalSeconds) : 0);
        elapsed = duration > 0 ? Math.Clamp(elapsed, 0, duration) : Math.Max(0, elapsed);

        string? artwork = null, artworkHash = null;
        if (includeArtwork && props.Thumbnail is { } thumbnail)
        {
            using var stream = Wait(thumbnail.OpenReadAsync().AsTask()).AsStreamForRead();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var bytes = buffer.ToArray();
            artworkHash = Convert.ToHexString(SHA256.HashData(bytes).AsSpan(0, 8)).ToLowerInvariant();
            if (!string.Equals(etag, artworkHash, StringComparison.OrdinalIgnoreCase)) artwork = Convert.ToBase64String(bytes);
        }
        return new(true, true, playing, props.Title ?? "", props.Artist ?? "", props.AlbumTitle ?? "",
            session.SourceAppUserModelId ?? "", duration, elapsed, artwork, artworkHash);
    }

    private static T Wait<T>(Task<T> task) =>
        task.Wait(WinRtTimeoutMs) ? task.Result : throw new TimeoutException("media session did not answer");
}
