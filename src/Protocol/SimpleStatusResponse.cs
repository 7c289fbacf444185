/*
 * Defines a status reply record whose snake_case JSON names come from attributes, with its three
 * optional fields defaulting to null.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

public sealed record SimpleStatusResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("message")] string? Message = null,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("change_count")] int? ChangeCount = null
)
{
}
