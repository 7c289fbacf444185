/*
 * Immutable records fixing the JSON exchanged with the paired device; each serialized name comes
 * from its JsonPropertyName attribute, so renaming a C# property is harmless but editing an
 * attribute string changes the wire format.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// Error defaults to null, so a success status needs only three arguments and a missing "error"
/// field reads back as null.
/// </summary>
public sealed record VolumeStatus(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("volume")] double Volume,
    [property: JsonPropertyName("muted")] bool Muted,
    [property: JsonPropertyName("error")] string? Error = null
);

public sealed record NowPlayingStatus(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("has_media")] bool HasMedia,
    [property: JsonPropertyName("is_playing")] bool IsPlaying,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("artist")] string Artist,
    [property: JsonPropertyName("album")] string Album,
    [property: JsonPropertyName("app_name")] string AppName,
    [property: JsonPropertyName("duration")] double Duration,
    [property: JsonPropertyName("elapsed")] double Elapsed,
    [property: JsonPropertyName("artwork_base64")] string? ArtworkBase64 = null,
    [property: JsonPropertyName("artwork_hash")] string? ArtworkHash = null,
    [property: JsonPropertyName("error")] string? Error = null
);

/// <summary>
/// All fields are nullable with null defaults, so any subset may be sent and nothing here requires
/// Scalar or DeltaSteps. These names are camelCase, unlike the snake_case in most other records.
/// </summary>
public sealed record MixerControlRequest(
    [property: JsonPropertyName("rail")] string? Rail = null,
    [property: JsonPropertyName("scalar")] double? Scalar = null,
    [property: JsonPropertyName("deltaSteps")] int? DeltaSteps = null
);

public sealed record MixerStatusResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("volume")] double Volume,
    [property: JsonPropertyName("muted")] bool Muted,
    [property: JsonPropertyName("brightness")] double Brightness,
    [property: JsonPropertyName("brightnessHardwareSupported")] bool BrightnessHardwareSupported
);

/// <summary>
/// A missing "mute_host" field deserializes as false.
/// </summary>
public sealed record SpeakerControlRequest(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("mute_host")] bool MuteHost = false
);
