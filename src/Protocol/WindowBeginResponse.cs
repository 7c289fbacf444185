/*
 * Describes the JSON reply about the active window: whether it can be moved or resized, plus
 * optional title, app name, size, screen size, full-screen state and error.
 */
#nullable enable

namespace HiddenPadWin.Protocol
{
    using System.Text.Json;
    using System.Text.Json.Serialization;


    /// <summary>
    /// Only Ok, CanMove and CanResize are required; every other field, including IsFullScreen,
    /// defaults to null when not supplied.
    /// </summary>
    public sealed record WindowBeginResponse(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("can_move")] bool CanMove,
        [property: JsonPropertyName("can_resize")] bool CanResize,
        [property: JsonPropertyName("title")] string? Title = null,
        [property: JsonPropertyName("app_name")] string? AppName = null,
        [property: JsonPropertyName("width")] double? Width = null,
        [property: JsonPropertyName("height")] double? Height = null,
        [property: JsonPropertyName("error")] string? Error = null,
        [property: JsonPropertyName("screen_width")] double? ScreenWidth = null,
        [property: JsonPropertyName("screen_height")] double? ScreenHeight = null,
        [property: JsonPropertyName("is_full_screen")] bool? IsFullScreen = null
    );
}
