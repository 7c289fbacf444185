using System.Text.Json.Serialization;

namespace HiddenPadWin.Native;

/// <summary>
/// iPhone → Windows 的媒体库条目：文件已落盘，<see cref="FilePath"/> 指向库目录内副本。
/// </summary>
public sealed record WinVaultItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("file_name")] string FileName,
    [property: JsonPropertyName("file_path")] string FilePath,
    [property: JsonPropertyName("source_name")] string SourceName,
    [property: JsonPropertyName("received_at_ms")] long ReceivedAtUnixMs,
    [property: JsonPropertyName("byte_count")] long ByteCount,
    [property: JsonPropertyName("smart_action")] string SmartAction,
    [property: JsonPropertyName("target_app")] string? TargetApp = null);
