/*
 * Defines the request that changes the virtual gamepad and the status reply reporting its state,
 * both mapped to JSON by explicit names.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// Every field is nullable and defaults to null, so a request can set any mix of action, active,
/// profile and preset.
/// </summary>
public sealed record GamepadControlRequest(
    [property: JsonPropertyName("action")] string? Action = null,
    [property: JsonPropertyName("active")] bool? Active = null,
    [property: JsonPropertyName("profile")] string? Profile = null,
    [property: JsonPropertyName("preset")] string? Preset = null
);

/// <summary>
/// Only DriverHint and Error are optional here; keys use snake_case such as native_available.
/// </summary>
public sealed record GamepadStatusResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("backend")] string Backend,
    [property: JsonPropertyName("native_available")] bool NativeAvailable,
    [property: JsonPropertyName("driver_installed")] bool DriverInstalled,
    [property: JsonPropertyName("entitlement_granted")] bool EntitlementGranted,
    [property: JsonPropertyName("profile")] string Profile,
    [property: JsonPropertyName("preset")] string Preset,
    [property: JsonPropertyName("rumble_supported")] bool RumbleSupported,
    [property: JsonPropertyName("driver_hint")] string? DriverHint = null,
    [property: JsonPropertyName("error")] string? Error = null
);
