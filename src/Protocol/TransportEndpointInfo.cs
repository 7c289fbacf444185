/*
 * Defines an immutable record whose positional properties serialize under fixed JSON keys.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol
{
    /// <summary>
    /// The property: target puts each key on the generated property, so InterfaceName is read and
    /// written as "interface".
    /// </summary>
    public sealed record TransportEndpointInfo(
        [property: JsonPropertyName("transport")] string Transport,
        [property: JsonPropertyName("host")] string Host,
        [property: JsonPropertyName("interface")] string InterfaceName);
}
