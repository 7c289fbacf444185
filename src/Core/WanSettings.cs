/*
 * Stores remote-access preferences serialized by System.Text.Json under snake_case names. Remote
 * access defaults to on, strings to empty and keep-awake to off.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Core;

/// <summary>Persisted WAN / relay 展示偏好。</summary>
public sealed class WanSettings
{
    [JsonPropertyName("remote_access_enabled")]
    public bool RemoteAccessEnabled { get; set; } = true;

    [JsonPropertyName("custom_signal_url")]
    public string CustomSignalUrl { get; set; } = "";

    [JsonPropertyName("custom_relay_endpoint")]
    public string CustomRelayEndpoint { get; set; } = "";

    [JsonPropertyName("wan_host_id")]
    public string WanHostId { get; set; } = "";

    [JsonPropertyName("keep_awake_enabled")]
    public bool KeepAwakeEnabled { get; set; }
}
