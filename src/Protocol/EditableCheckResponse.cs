/*
 * Describes the JSON reply about the focused field: whether it is editable or has a selection, its
 * role, owning process id and app name.
 */
#nullable enable

namespace HiddenPadWin.Protocol
{
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Secure defaults to null rather than false, so omitting it leaves the value unstated.
    /// </summary>
    public sealed record EditableCheckResponse(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("editable")] bool Editable,
        [property: JsonPropertyName("has_selection")] bool HasSelection,
        [property: JsonPropertyName("role")] string Role,
        [property: JsonPropertyName("pid")] int Pid,
        [property: JsonPropertyName("app_name")] string AppName,
        [property: JsonPropertyName("bundle_id")] string? BundleId = null,
        [property: JsonPropertyName("error")] string? Error = null,
        [property: JsonPropertyName("secure")] bool? Secure = null
    );
}
