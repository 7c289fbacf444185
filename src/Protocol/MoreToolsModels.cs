/*
 * Defines immutable records for messages between the desktop helper and the paired device, and
 * pins each property to a JSON key. The keys mix snake_case and camelCase, so only the attribute
 * sets the wire name. Parameter defaults fill in omitted arguments and absent keys.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// Only the first three values are required; without the rest, the reply reports 48000 Hz stereo,
/// supported, and no error.
/// </summary>
public sealed record SpeakerStatusResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("mute_host")] bool MuteHost,
    [property: JsonPropertyName("sample_rate")] int SampleRate = 48000,
    [property: JsonPropertyName("channels")] int Channels = 2,
    [property: JsonPropertyName("supported")] bool Supported = true,
    [property: JsonPropertyName("permission_required")] bool PermissionRequired = false,
    [property: JsonPropertyName("error")] string? Error = null
);

public sealed record EyedropperActionRequest(
    [property: JsonPropertyName("action")] string? Action = null
);

/// <summary>
/// ScreenRecordingGranted defaults to true, so a reply must pass false to report a missing grant.
/// </summary>
public sealed record EyedropperActionResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("hex")] string? Hex = null,
    [property: JsonPropertyName("r")] int? R = null,
    [property: JsonPropertyName("g")] int? G = null,
    [property: JsonPropertyName("b")] int? B = null,
    [property: JsonPropertyName("screenRecordingGranted")] bool ScreenRecordingGranted = true,
    [property: JsonPropertyName("error")] string? Error = null
);

/// <summary>
/// When muteAudio is absent from incoming JSON, the default mutes audio.
/// </summary>
public sealed record ShieldControlRequest(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("muteAudio")] bool MuteAudio = true
);

// ── WindowPeek Models ────────────────────────────────────────────────────────

public sealed record WindowPeekRequest(
    [property: JsonPropertyName("action")] string? Action = null,
    [property: JsonPropertyName("windowID")] string? WindowId = null
);

/// <summary>
/// A parameterless construction gives an ok, inactive reply with empty text and zero slide counts.
/// </summary>
public sealed record PresenterNotesResponse(
    [property: JsonPropertyName("ok")] bool Ok = true,
    [property: JsonPropertyName("active")] bool Active = false,
    [property: JsonPropertyName("appName")] string AppName = "",
    [property: JsonPropertyName("slideIndex")] int SlideIndex = 0,
    [property: JsonPropertyName("slideTotal")] int SlideTotal = 0,
    [property: JsonPropertyName("notes")] string Notes = "",
    [property: JsonPropertyName("mode")] string Mode = "blind"
);
