/*
 * Holds one shared JsonSerializerOptions that omits null properties when writing and matches
 * property names case-insensitively when reading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>JSON serializer options shared by the protocol types.</summary>
public static class MRJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };
}
