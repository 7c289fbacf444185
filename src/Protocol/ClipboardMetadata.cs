/*
 * Describes one clipboard snapshot as a positional record whose System.Text.Json attributes fix
 * the snake_case JSON name of each property.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// Only Ok and Kind are required; the rest default to zero or null, and a null IsSensitive is
/// distinct from an explicit false.
/// </summary>
public sealed record ClipboardMetadata(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("change_count")] int ChangeCount = 0,
    [property: JsonPropertyName("mime_type")] string? MimeType = null,
    [property: JsonPropertyName("file_name")] string? FileName = null,
    [property: JsonPropertyName("bytes")] long ByteCount = 0,
    [property: JsonPropertyName("text_preview")] string? TextPreview = null,
    [property: JsonPropertyName("text")] string? Text = null,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("sensitive")] bool? IsSensitive = null);
