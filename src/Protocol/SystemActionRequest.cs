/*
 * Names a system action to run, with an optional text argument and an optional numeric value.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

public sealed record SystemActionRequest(
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("argument")] string? Argument = null,
    [property: JsonPropertyName("value")] double? Value = null);
