/*
 * Summarises an upload: an Ok flag, one UploadedFileInfo per file, and optional directory,
 * clipboard and action fields with fixed JSON names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// Files has no default and must be supplied; ClipboardChangeCount is nullable, so an absent count
/// is distinct from zero.
/// </summary>
public sealed record UploadResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("files")] List<UploadedFileInfo> Files,
    [property: JsonPropertyName("dir")] string? Directory = null,
    [property: JsonPropertyName("clip")] bool CopiedToClipboard = false,
    [property: JsonPropertyName("clip_error")] string? ClipboardError = null,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("smart_action")] string? SmartAction = null,
    [property: JsonPropertyName("target_app")] string? TargetApp = null,
    [property: JsonPropertyName("vault_id")] string? VaultId = null,
    [property: JsonPropertyName("clip_cc")] int? ClipboardChangeCount = null);
