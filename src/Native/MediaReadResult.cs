/*
 * Status of a media read, with optional data, content type and file name.
 */
namespace HiddenPadWin.Native;

public readonly record struct MediaReadResult(MediaReadStatus Status, byte[]? Data, string? ContentType, string? FileName);
