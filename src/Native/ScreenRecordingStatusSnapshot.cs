/*
 * Declares an immutable value type, so each assignment passes a copy.
 */
namespace HiddenPadWin.Native;

/// <summary>
/// Equality requires all four values to match, with strings compared by content.
/// </summary>
public readonly record struct ScreenRecordingStatusSnapshot(
    bool Active,
    int ElapsedSec,
    string FilePath,
    string FileName);
