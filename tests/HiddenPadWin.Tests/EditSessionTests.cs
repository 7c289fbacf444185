/*
 * Checks the strict edit-field gate and the HTTP edit routes. The gate test starts from one
 * eligible set of focus signals and changes one or two of them per case. It expects either
 * eligibility or one named rejection reason. The route test pairs a device through the server
 * harness and checks that begin, step and action requests report refusal reasons.
 */
using System.Net;
using System.Text.Json;
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;
using Xunit;

namespace HiddenPadWin.Tests;

public class EditSessionTests
{
    /// <summary>
    /// Baseline signals that the gate accepts; every case below derives from it with a
    /// with-expression, so any change to its positional values shifts what each case tests.
    /// </summary>
    private static readonly StrictEditSignals Plain = new(true, false, false, false, true, false, true, true, true, false, false);

    [Fact]
    public void StrictEditAcceptsOnlyAPlainWritableFieldAndNamesTheFirstFailure()
    {
        Assert.True(WinEditSession.Evaluate(Plain).Eligible);
        // An I-beam cursor is accepted only when it is over the focused control itself.
        Assert.True(WinEditSession.Evaluate(Plain with { IsCursorIBeam = true, CursorHitsFocusedControl = true }).Eligible);
        Assert.Equal("pointer_on_other_field", WinEditSession.Evaluate(Plain with { IsCursorIBeam = true }).RejectionReason);
        Assert.Equal("password_field", WinEditSession.Evaluate(Plain with { IsFocusedControlPassword = true }).RejectionReason);
        Assert.Equal("read_only", WinEditSession.Evaluate(Plain with { IsFocusedControlReadOnly = true }).RejectionReason);
        // Two signals fail here, yet one reason is reported.
        Assert.Equal("session_locked", WinEditSession.Evaluate(Plain with { IsDesktopSession = false, IsUipiBlocked = true }).RejectionReason);
        Assert.Equal("own_window", WinEditSession.Evaluate(Plain with { IsOwnWindow = true }).RejectionReason);
        Assert.Equal("stale_signals", WinEditSession.Evaluate(Plain with { IsSignalFresh = false }).RejectionReason);
    }

    [Fact]
    public async Task EditRoutesRefuseWithoutAnEligibleFieldAndUnknownSessions()
    {
        using var h = new HttpServerHarness();
        (await h.PairAsync()).Dispose();
        using var begin = await h.SignedAsync(HttpMethod.Post, "/api/v2/edit/session/begin", "{\"client_session_id\":1}");
        var began = JsonSerializer.Deserialize<EditSessionBeginResponse>(await begin.Content.ReadAsStringAsync(), MRJson.Options)!;
        Assert.False(began.Ok);
        // In this harness no eligible field exists, so begin refuses with session_locked rather
        // than creating a session.
        Assert.Equal("session_locked", began.Reason);
        using var step = await h.SignedAsync(HttpMethod.Post, "/api/v2/edit/session/step", "{\"session_id\":\"x\",\"generation\":1,\"delta\":-1,\"step_seq\":1}");
        // A step for a session id that was never begun is refused by id, before generation or
        // delta matter.
        Assert.Equal("no_such_session", JsonSerializer.Deserialize<EditSessionStepResponse>(await step.Content.ReadAsStringAsync(), MRJson.Options)!.Reason);
        using var bound = await h.SignedAsync(HttpMethod.Post, "/api/v2/edit/action", "{\"action\":\"undo\",\"require_binding\":true}");
        // Asking for a bound action when no edit session is bound yields binding_mismatch.
        Assert.Equal("binding_mismatch", JsonSerializer.Deserialize<EditActionResponse>(await bound.Content.ReadAsStringAsync(), MRJson.Options)!.Reason);
        using var zoom = await h.SignedAsync(HttpMethod.Post, "/api/v2/edit/action", "{\"action\":\"undo\"}");
        // The same action without require_binding is carried out and reports the smart_zoom
        // outcome.
        Assert.Equal("smart_zoom", JsonSerializer.Deserialize<EditActionResponse>(await zoom.Content.ReadAsStringAsync(), MRJson.Options)!.Outcome);
    }
}
