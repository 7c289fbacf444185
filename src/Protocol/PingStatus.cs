/*
 * Models the status reply as an immutable positional record whose properties map to snake_case
 * JSON keys through System.Text.Json attributes, so one type both reads and writes the reply. The
 * first nine parameters have no defaults and must be supplied when it is built in code, while the
 * rest default to null or zero.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// The property: target places each JsonPropertyName on the generated property, and the serializer
/// matches it to its constructor parameter by name. Nullable bools and ints let null mean the key
/// was absent or null, which keeps it apart from an explicit false or zero. ServerTime instead
/// reads 0 when missing, so 0 cannot be told apart from absent. Renaming any JSON key here changes
/// the wire format.
/// </summary>
public sealed record PingStatus(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("mac_name")] string MacName,
    [property: JsonPropertyName("protocol_version")] string ProtocolVersion,
    [property: JsonPropertyName("tcp_port")] ushort TcpPort,
    [property: JsonPropertyName("udp_port")] ushort UdpPort,
    [property: JsonPropertyName("trusted")] bool Trusted,
    [property: JsonPropertyName("screen_recording_granted")] bool ScreenRecordingGranted,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("capabilities")] string[] Capabilities,
    [property: JsonPropertyName("front_app_name")] string? FrontAppName = null,
    [property: JsonPropertyName("front_bundle_id")] string? FrontBundleId = null,
    [property: JsonPropertyName("front_window_title")] string? FrontWindowTitle = null,
    [property: JsonPropertyName("transport")] string? Transport = null,
    [property: JsonPropertyName("server_time")] double ServerTime = 0,
    [property: JsonPropertyName("endpoints")] List<TransportEndpointInfo>? Endpoints = null,
    [property: JsonPropertyName("session_mode")] string? SessionMode = null,
    [property: JsonPropertyName("secure_input")] bool? SecureInput = null,
    [property: JsonPropertyName("mode")] string? Mode = null,
    [property: JsonPropertyName("profile")] string? Profile = null,
    [property: JsonPropertyName("companion_version")] string? CompanionVersion = null,
    [property: JsonPropertyName("protocol_rev")] int? ProtocolRev = null,
    [property: JsonPropertyName("public_ipv6")] string? PublicIPv6 = null,
    [property: JsonPropertyName("mac_address")] string? MacAddress = null,
    [property: JsonPropertyName("wan_host_id")] string? WanHostId = null,
    [property: JsonPropertyName("remote_access_enabled")] bool? RemoteAccessEnabled = null,
    [property: JsonPropertyName("keep_awake_enabled")] bool? KeepAwakeEnabled = null,
    [property: JsonPropertyName("wan_link_state")] string? WanLinkState = null,
    [property: JsonPropertyName("uipi_blocked")] bool? UipiBlocked = null,
    [property: JsonPropertyName("uipi_app")] string? UipiApp = null,
    [property: JsonPropertyName("build_fingerprint")]
        string? BuildFingerprint = null,
    [property: JsonPropertyName("screen_recording_active")]
        bool? ScreenRecordingActive = null,
    [property: JsonPropertyName("screen_recording_elapsed_sec")]
        int? ScreenRecordingElapsedSec = null);
