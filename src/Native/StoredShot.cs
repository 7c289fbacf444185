/*
 * Immutable positional record of one capture's metadata; DisplayId defaults to 1 when callers omit
 * it.
 */
using System;
using System.Collections.Concurrent;

namespace HiddenPadWin.Native;

public sealed record StoredShot(
    string Id,
    int Width,
    int Height,
    int ScreenIndex,
    string FilePath,
    int ByteCount,
    DateTimeOffset CreatedAt,
    uint DisplayId = 1);
