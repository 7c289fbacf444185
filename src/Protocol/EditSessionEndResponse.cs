/*
 * Reply sent when an edit session ends, serialized with JSON keys ok, committed and cleared, where
 * cleared defaults to true.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

public sealed record EditSessionEndResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("committed")] bool Committed,
    [property: JsonPropertyName("cleared")] bool Cleared = true);
