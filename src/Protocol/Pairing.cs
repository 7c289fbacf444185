/*
 * Positional records hold the pairing exchange, the device listing and the removal request, and
 * System.Text.Json converts them to and from JSON. The wire names come from the attributes, so
 * renaming a C# property does not change the JSON it produces or reads.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, where
/// System.Text.Json reads it. Platform and ClientPub default to null when the caller leaves them
/// out.
/// </summary>
public sealed record PairRequest(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("platform")] string? Platform = null,
    [property: JsonPropertyName("client_pub")] string? ClientPub = null);

/// <summary>
/// Only Ok is required. Every other field defaults to null, so a reply sets just the fields it
/// uses, such as Error or AttemptsRemaining.
/// </summary>
public sealed record PairResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("device_id")] string? DeviceId = null,
    [property: JsonPropertyName("secret")] string? Secret = null,
    [property: JsonPropertyName("server_pub")] string? ServerPub = null,
    [property: JsonPropertyName("sealed_secret")] string? SealedSecret = null,
    [property: JsonPropertyName("mac_name")] string? MacName = null,
    [property: JsonPropertyName("udp_port")] ushort? UdpPort = null,
    [property: JsonPropertyName("protocol_version")] string? ProtocolVersion = null,
    [property: JsonPropertyName("platform")] string? Platform = null,
    [property: JsonPropertyName("capabilities")] string[]? Capabilities = null,
    [property: JsonPropertyName("attempts_remaining")] int? AttemptsRemaining = null,
    [property: JsonPropertyName("pin_rotated")] bool? PinRotated = null,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>
/// BoundAt and LastSeen stay raw doubles, and this record converts neither to a date type.
/// </summary>
public sealed record PairedDeviceInfo(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("bound_at")] double BoundAt,
    [property: JsonPropertyName("last_seen")] double LastSeen,
    [property: JsonPropertyName("transport")] string Transport,
    [property: JsonPropertyName("is_online")] bool IsOnline);

/// <summary>
/// Unlike Error, Devices has no default and must be passed to the constructor.
/// </summary>
public sealed record DevicesListResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("devices")] List<PairedDeviceInfo> Devices,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>
/// A removal names the device only by its DeviceId.
/// </summary>
public sealed record DeviceRemoveRequest(
    [property: JsonPropertyName("device_id")] string DeviceId);
