/*
 * Describes the JSON for screen recording: a request with an optional action and display id, and a
 * reply with success, recording state, elapsed seconds, saved file and error.
 */
#nullable enable

namespace HiddenPadWin.Protocol
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public sealed record ScreenRecordActionRequest(
        [property: JsonPropertyName("action")] string? Action = null,
        [property: JsonPropertyName("display_id")] uint? DisplayId = null
    );


    /// <summary>
    /// Only Ok, Recording and ElapsedSec must be given; ScreenRecordingGranted defaults to true, so
    /// a reply that omits it reports permission as granted.
    /// </summary>
    public sealed record ScreenRecordToggleResponse(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("recording")] bool Recording,
        [property: JsonPropertyName("elapsed_sec")] int ElapsedSec,
        [property: JsonPropertyName("file_path")] string? FilePath = null,
        [property: JsonPropertyName("file_name")] string? FileName = null,
        [property: JsonPropertyName("copied_to_clipboard")] bool CopiedToClipboard = false,
        [property: JsonPropertyName("screen_recording_granted")] bool ScreenRecordingGranted = true,
        [property: JsonPropertyName("error")] string? Error = null
    );
}
