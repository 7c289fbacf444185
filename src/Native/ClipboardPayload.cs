/*
 * Immutable result of a clipboard read: success flag, content kind and metadata, text or bytes,
 * and an optional error.
 */
namespace HiddenPadWin.Native
{
public sealed record ClipboardPayload(
    bool   Ok,
    string Kind,
    int    ChangeCount,
    string MimeType,
    string FileName,
    string FileExtension,
    long   ByteCount,
    string Text,
    byte[] BinaryData,
    string? Error    = null,
    string? FilePath = null,
    bool IsSensitive = false);
}
