/*
 * Declares three immutable records whose positional properties are tied to fixed JSON keys through
 * JsonPropertyName. System.Text.Json therefore reads and writes them under exactly those names,
 * which mix snake_case and camelCase. One record holds counters and latency figures; the other two
 * are request shapes built from optional arguments.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// Most C# names mirror their keys, but SubmitOver100UsCount maps to submit_over_100us, so searches
/// by key will not match the property name.
/// </summary>
public sealed record GamepadMetricsResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("backend")] string Backend,
    [property: JsonPropertyName("packets_received")] long PacketsReceived,
    [property: JsonPropertyName("packets_submitted")] long PacketsSubmitted,
    [property: JsonPropertyName("inline_fast_path_count")] long InlineFastPathCount,
    [property: JsonPropertyName("inline_hit_rate")] double InlineHitRate,
    [property: JsonPropertyName("ioctl_count")] long IoctlCount,
    [property: JsonPropertyName("submit_avg_us")] double SubmitAvgUs,
    [property: JsonPropertyName("submit_p50_us")] double SubmitP50Us,
    [property: JsonPropertyName("submit_p95_us")] double SubmitP95Us,
    [property: JsonPropertyName("submit_max_us")] double SubmitMaxUs,
    [property: JsonPropertyName("submit_over_100us")] long SubmitOver100UsCount,
    [property: JsonPropertyName("vigem_plug_count")] long VigemPlugCount,
    [property: JsonPropertyName("vigem_unplug_count")] long VigemUnplugCount,
    [property: JsonPropertyName("rumble_events_sent")] long RumbleEventsSent
);

/// <summary>
/// Every field is nullable and defaults to null, so a caller fills in only the ones it passes.
/// Terrain has two independent properties, under camelCase and snake_case keys, and each is
/// serialized on its own.
/// </summary>
public sealed record SensoryConfigRequest(
    [property: JsonPropertyName("terrainEnabled")] bool? TerrainEnabled = null,
    [property: JsonPropertyName("audioAuraEnabled")] bool? AudioAuraEnabled = null,
    [property: JsonPropertyName("presenterEnabled")] bool? PresenterEnabled = null,
    [property: JsonPropertyName("terrain_enabled")] bool? TerrainEnabledSnake = null,
    [property: JsonPropertyName("localTerrainVersion")] int? LocalTerrainVersion = null
);

/// <summary>
/// Only Action is required. Smart zoom fallback defaults to true and RequireBinding to false, while
/// the request id, binding token and generation stay null unless given.
/// </summary>
public sealed record EditActionRequest(
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("allow_smart_zoom_fallback")] bool AllowSmartZoomFallback = true,
    [property: JsonPropertyName("request_id")] string? RequestId = null,
    [property: JsonPropertyName("binding_token")] string? BindingToken = null,
    [property: JsonPropertyName("binding_generation")] ulong? BindingGeneration = null,
    [property: JsonPropertyName("require_binding")] bool RequireBinding = false
);
