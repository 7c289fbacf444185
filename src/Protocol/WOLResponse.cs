/*
 * Carries an ok flag with optional message and error text, serialized under lowercase JSON keys.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

public sealed record WOLResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("message")] string? Message = null,
    [property: JsonPropertyName("error")] string? Error = null
);
