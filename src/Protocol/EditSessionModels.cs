/*
 * Immutable records define the JSON messages used to open, step through and close an edit session
 * and to report an edit action's result. Optional parameters supply the values used when a JSON
 * member is absent.
 */
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// The property: target attaches each JSON name to the record's generated property rather than the
/// constructor parameter, so System.Text.Json uses the snake_case names.
/// </summary>
public sealed record EditActionResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("edit_mode")] bool EditMode,
    [property: JsonPropertyName("generation")] ulong Generation = 0,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("binding_token")] string? BindingToken = null);

public sealed record EditSessionBeginRequest(
    [property: JsonPropertyName("client_session_id")] ulong ClientSessionId = 0);

/// <summary>
/// SessionId and Reason may be null, and generation reads as 0 when the JSON omits it.
/// </summary>
public sealed record EditSessionBeginResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("edit_mode")] bool EditMode,
    [property: JsonPropertyName("capability")] string Capability,
    [property: JsonPropertyName("session_id")] string? SessionId = null,
    [property: JsonPropertyName("generation")] ulong Generation = 0,
    [property: JsonPropertyName("reason")] string? Reason = null);

/// <summary>
/// Step and end requests carry the same session_id and generation fields that the begin response
/// returns.
/// </summary>
public sealed record EditSessionStepRequest(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("generation")] ulong Generation,
    [property: JsonPropertyName("delta")] int Delta,
    [property: JsonPropertyName("step_seq")] ulong StepSeq);

/// <summary>
/// A missing at_start member reads as false.
/// </summary>
public sealed record EditSessionStepResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("applied")] bool Applied,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("deleted_count")] int DeletedCount,
    [property: JsonPropertyName("at_start")] bool AtStart = false,
    [property: JsonPropertyName("reason")] string? Reason = null);

public sealed record EditSessionEndRequest(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("generation")] ulong Generation,
    [property: JsonPropertyName("commit")] bool Commit);
