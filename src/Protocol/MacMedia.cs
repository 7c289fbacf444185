/*
 * Defines the JSON messages for listing media items and delivering chosen ones, as immutable
 * records whose JsonPropertyName attributes map each property to its snake_case wire key for
 * System.Text.Json. A list response carries MacMediaItem entries, and a deliver request refers
 * back to items by their Id strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// ByteCount is a long so sizes beyond the int range fit, and ModifiedAt is a double, so fractional
/// values survive deserialization.
/// </summary>
public sealed record MacMediaItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("folder_label")] string FolderLabel,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("byte_count")] long ByteCount,
    [property: JsonPropertyName("modified_at")] double ModifiedAt,
    [property: JsonPropertyName("mime_type")] string MimeType);

/// <summary>
/// DeniedFolders and Error default to null, so callers may omit them when constructing a response.
/// </summary>
public sealed record MacMediaListResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("items")] List<MacMediaItem> Items,
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("total_count")] int TotalCount,
    [property: JsonPropertyName("denied_folders")] List<string>? DeniedFolders = null,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>
/// Id and Ids both default to null, so a request can name one item, several, or none; nothing in
/// the record requires either to be set.
/// </summary>
public sealed record MacMediaDeliverRequest(
    [property: JsonPropertyName("id")] string? Id = null,
    [property: JsonPropertyName("ids")] List<string>? Ids = null,
    [property: JsonPropertyName("paste")] bool Paste = false);

/// <summary>
/// Copied and Pasted are reported as separate flags alongside Ok.
/// </summary>
public sealed record MacMediaDeliverResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("copied")] bool Copied,
    [property: JsonPropertyName("pasted")] bool Pasted,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("message")] string? Message = null,
    [property: JsonPropertyName("error")] string? Error = null);
