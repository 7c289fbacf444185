/*
 * Describes one signaling envelope whose Kind string selects its meaning, with JSON key names
 * fixed by the attributes.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// Only Kind is required; the host and device identifiers, request id, timestamp and data string
/// default to null.
/// </summary>
public sealed record WANSignalPayload(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("hostID")] string? HostID = null,
    [property: JsonPropertyName("deviceID")] string? DeviceID = null,
    [property: JsonPropertyName("reqId")] string? ReqId = null,
    [property: JsonPropertyName("ts")] long? Ts = null,
    [property: JsonPropertyName("data")] string? Data = null
)
{
    /// <summary>
    /// Probe, rpc and punch each pair with a matching _result kind; pipe open has none.
    /// </summary>
    public const string KindProbe = "wan_probe";
    public const string KindProbeResult = "wan_probe_result";
    public const string KindRpc = "wan_rpc";
    public const string KindRpcResult = "wan_rpc_result";
    public const string KindPunch = "wan_punch";
    public const string KindPunchResult = "wan_punch_result";
    public const string KindPipeOpen = "wan_pipe_open";
}
