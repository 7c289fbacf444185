/*
 * Reports one received file: its name, size in bytes, kind, and whether it was copied to the
 * clipboard.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

public sealed record UploadedFileInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("bytes")] long ByteCount,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("clip")] bool CopiedToClipboard);
