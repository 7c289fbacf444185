/*
 * Holds two immutable value records: one bundles boolean readings about focus and the cursor, the
 * other pairs a yes/no outcome with optional reason text.
 */
namespace HiddenPadWin.Native;

/// <summary>
/// Only IsSignalFresh has a default, so callers that omit it get true.
/// </summary>
public readonly record struct StrictEditSignals(
    bool IsDesktopSession,
    bool IsUipiBlocked,
    bool IsOwnWindow,
    bool IsCursorIBeam,
    bool HasFocusedControl,
    bool CursorHitsFocusedControl,
    bool IsSameWindowAndProcess,
    bool IsFocusedControlEnabled,
    bool IsFocusedControlEditable,
    bool IsFocusedControlReadOnly,
    bool IsFocusedControlPassword,
    bool IsSignalFresh = true);

public readonly record struct StrictEditVerdict(
    bool Eligible,
    string? RejectionReason);
