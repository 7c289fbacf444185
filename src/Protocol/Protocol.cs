/*
 * Defines the JSON message records exchanged with the companion app, each serialized through
 * System.Text.Json. JsonPropertyName maps every property to a short snake_case key on the wire.
 * Optional members carry constructor defaults, so a reply can be built by supplying only the
 * fields it needs.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// Built with only Ok, a response carries "clip" false and null size, link and error fields.
/// </summary>
public sealed record CropResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("id")] string? Id = null,
    [property: JsonPropertyName("w")] int? Width = null,
    [property: JsonPropertyName("h")] int? Height = null,
    [property: JsonPropertyName("url")] string? PreviewUrl = null,
    [property: JsonPropertyName("clip")] bool CopiedToClipboard = false,
    [property: JsonPropertyName("clip_error")] string? ClipboardError = null,
    [property: JsonPropertyName("error")] string? Error = null
);

public sealed record AppInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("bundle_id")] string BundleId,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("app_file")] string AppFileName
);

public sealed record AppsListResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("apps")] List<AppInfo> Apps,
    [property: JsonPropertyName("error")] string? Error = null
);

/// <summary>
/// The defaults of 0 and 1 describe a window that is its app's only one, so the index starts at
/// zero; for example, the second of two windows would carry 1 and 2.
/// </summary>
public sealed record WindowRailEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("bundle_id")] string BundleId,
    [property: JsonPropertyName("app_name")] string AppName,
    [property: JsonPropertyName("window_title")] string WindowTitle,
    [property: JsonPropertyName("same_app_index")] int SameAppIndex = 0,
    [property: JsonPropertyName("same_app_count")] int SameAppCount = 1
);

/// <summary>
/// ActiveIndex is a position in Windows, and its default of 0 picks the first entry, which does not
/// exist when the list is empty.
/// </summary>
public sealed record WindowRailResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("windows")] List<WindowRailEntry> Windows,
    [property: JsonPropertyName("active_index")] int ActiveIndex = 0,
    [property: JsonPropertyName("locked")] bool Locked = false,
    [property: JsonPropertyName("error")] string? Error = null
);
