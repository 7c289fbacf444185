/*
 * Keeps a lock-guarded verdict on whether input sent into an elevated foreground window is being
 * silently dropped. Callers report foreground changes through UpdateForeground and each send
 * through RecordSendOutcome. A short or failed send marks the window blocked at once when its
 * elevation is known. A send that reports success opens a pending sample holding the last-input
 * tick and cursor position, and a later CompleteDeferredVerify call with the same sample id
 * compares fresh readings: a change clears the verdict, while unchanged readings after the settle
 * time set it. The bool results report whether the blocked flag or app name changed.
 */
using System;

namespace HiddenPadWin.Native;

public sealed class WinUipiBlockTracker
{
    /// <summary>
    /// One lock guards every field; each public member takes it, and the helpers ending in Locked
    /// assume it is already held.
    /// </summary>
    private readonly object _lock = new();

    private nint _fgHwnd;
    private bool _fgElevated;
    private bool _blocked;
    /// <summary>
    /// Zero whenever _blocked is false, because SetBlockedLocked zeroes it on clear.
    /// </summary>
    private nint _blockedFgHwnd;

    /// <summary>
    /// A pending sample is the snapshot taken at a send that later readings are compared against;
    /// clearing resets only this flag and _pendingExplicitFailure, so the fields below keep their
    /// last values until a new sample overwrites them.
    /// </summary>
    private bool _hasPendingVerify;
    /// <summary>
    /// Set when a send came up short while foreground elevation was unknown; a later check that
    /// finds the same elevated window marks it blocked without comparing readings.
    /// </summary>
    private bool _pendingExplicitFailure;
    /// <summary>
    /// Never reset, only incremented, so a deferred check carrying an older id no longer matches
    /// and is ignored.
    /// </summary>
    private long _pendingSampleId;
    private nint _pendingFgHwnd;
    private long _pendingSendMonoMs;
    private uint _pendingSendTick32;
    private uint _pendingLiiBefore;
    private bool _pendingHasCursor;
    private int _pendingCursorX;
    private int _pendingCursorY;
    private bool _pendingExpectCursorMove;
    private string _blockedAppName = "";
    private string _fgAppName = "";

    /// <summary>Окно, для которого текущий blocked verdict был произведен.</summary>
    internal nint BlockedWindow
    {
        get
        {
            lock (_lock)
            {
                return _blocked ? _blockedFgHwnd : nint.Zero;
            }
        }
    }

    public bool IsBlocked
    {
        get { lock (_lock) { return _blocked; } }
    }

    public string BlockedAppName
    {
        get { lock (_lock) { return _blockedAppName; } }
    }

    public bool IsForegroundElevated
    {
        get { lock (_lock) { return _fgElevated; } }
    }

    public nint ForegroundHwnd
    {
        get { lock (_lock) { return _fgHwnd; } }
    }

    public string ForegroundAppName
    {
        get { lock (_lock) { return _fgAppName; } }
    }

    public bool HasPendingVerify
    {
        get { lock (_lock) { return _hasPendingVerify; } }
    }

    public long PendingSampleId
    {
        // Ids are incremented before being handed out, so they start at 1 and 0 can stand for no
        // pending sample.
        get { lock (_lock) { return _hasPendingVerify ? _pendingSampleId : 0; } }
    }

    /// <summary>
    /// An unchanged last-input tick counts as evidence only if it was at least this many ms older
    /// than the send tick; a more recent one is too close to tell.
    /// </summary>
    public const int LastInputTickToleranceMs = 20;
    /// <summary>
    /// Readings taken sooner than this many ms after the send are not judged; the sample is kept,
    /// or a retry is requested.
    /// </summary>
    public const int SilentDropSettleMs = 32;

    /// <summary>
    /// Example: expected 3 and sent 0 gives Failed, sent 2 gives Partial, and sent 3, or expected
    /// 0, gives Succeeded.
    /// </summary>
    public static WinSendInputVerdict ClassifySend(uint sent, uint expected)
    {
        if (expected == 0 || sent >= expected)
        {
            return WinSendInputVerdict.Succeeded;
        }

        return sent == 0
            ? WinSendInputVerdict.Failed
            : WinSendInputVerdict.Partial;
    }

    private static string NormalizeAppName(string appName)
    {
        // A blank name falls back to "Administrator", so a blocked verdict always carries a
        // non-empty name.
        return string.IsNullOrWhiteSpace(appName) ? "Administrator" : appName.Trim();
    }

    private void ClearPendingLocked()
    {
        _hasPendingVerify = false;
        _pendingExplicitFailure = false;
    }

    /// <summary>
    /// Returns true only when the blocked flag or app name changed. A missing, non-elevated
    /// foreground, or an elevated own process, resets all state; for an elevated window, a pending
    /// explicit failure for it becomes blocked, and moving away from a blocked window clears the
    /// verdict.
    /// </summary>
    public bool UpdateForeground(
        nint fgHwnd,
        bool isElevated,
        string appName,
        bool selfElevated = false)
    {
        lock (_lock)
        {
            if (selfElevated || fgHwnd == nint.Zero || !isElevated)
            {
                _fgHwnd = fgHwnd;
                _fgElevated = false;
                _fgAppName = "";
                ClearPendingLocked();
                return SetBlockedLocked(false, "", nint.Zero);
            }

            var normalizedApp = NormalizeAppName(appName);
            var isNewWindow = fgHwnd != _fgHwnd;

            _fgHwnd = fgHwnd;
            _fgElevated = true;
            _fgAppName = normalizedApp;

            // A pending sample for this same window is kept, so its deferred check can still
            // finish.
            if (_hasPendingVerify && _pendingFgHwnd == fgHwnd)
            {
                if (_pendingExplicitFailure)
                {
                    ClearPendingLocked();
                    return SetBlockedLocked(true, normalizedApp, fgHwnd);
                }

                // The window differs from the last known foreground, so a verdict left on some
                // other window is dropped.
                if (isNewWindow && _blocked && _blockedFgHwnd != fgHwnd)
                {
                    return SetBlockedLocked(false, "", nint.Zero);
                }

                return false;
            }

            // A different elevated window with no pending sample of its own loses any sample and
            // any verdict from the previous window.
            if (isNewWindow)
            {
                ClearPendingLocked();
                if (_blocked && _blockedFgHwnd != fgHwnd)
                {
                    return SetBlockedLocked(false, "", nint.Zero);
                }

                return false;
            }

            // Same window still blocked: reapplying the verdict picks up a changed app name and
            // returns true only if the name differs.
            if (_blocked && _blockedFgHwnd == fgHwnd)
            {
                return SetBlockedLocked(true, normalizedApp, fgHwnd);
            }

            return false;
        }
    }

    /// <summary>
    /// Convenience overload that discards the pending sample id.
    /// </summary>
    public bool RecordSendOutcome(
        uint sent,
        uint expected,
        bool selfElevated,
        nint fgHwnd,
        bool fgElevated,
        string fgAppName,
        long nowMonoMs,
        uint sendTick32,
        bool hasLii,
        uint liiBefore,
        bool hasCursor,
        int cursorX,
        int cursorY,
        bool expectCursorMove,
        out bool needsDeferredVerify,
        bool fgElevationKnown = true)
    {
        return RecordSendOutcome(
            sent,
            expected,
            selfElevated,
            fgHwnd,
            fgElevated,
            fgAppName,
            nowMonoMs,
            sendTick32,
            hasLii,
            liiBefore,
            hasCursor,
            cursorX,
            cursorY,
            expectCursorMove,
            out needsDeferredVerify,
            out _,
            fgElevationKnown);
    }

    /// <summary>
    /// Returns whether the verdict changed. When needsDeferredVerify is true, the caller should
    /// later call CompleteDeferredVerify with pendingSampleId; sendTick32 is the 32-bit tick at the
    /// send, and liiBefore is the last-input tick read with it.
    /// </summary>
    public bool RecordSendOutcome(
        uint sent,
        uint expected,
        bool selfElevated,
        nint fgHwnd,
        bool fgElevated,
        string fgAppName,
        long nowMonoMs,
        uint sendTick32,
        bool hasLii,
        uint liiBefore,
        bool hasCursor,
        int cursorX,
        int cursorY,
        bool expectCursorMove,
        out bool needsDeferredVerify,
        out long pendingSampleId,
        bool fgElevationKnown = true)
    {
        needsDeferredVerify = false;
        pendingSampleId = 0;
        // Nothing is tracked when this process is elevated or no events were expected.
        if (selfElevated || expected == 0)
        {
            return false;
        }

        lock (_lock)
        {
            var wasBlocked = false;
            // A zero handle from the caller falls back to the last known foreground.
            var effectiveHwnd = fgHwnd != nint.Zero ? fgHwnd : _fgHwnd;
            // Foreground fields are updated only when elevation is known; otherwise the earlier
            // state stands.
            if (fgHwnd != nint.Zero && fgElevationKnown)
            {
                if (!fgElevated)
                {
                    _fgHwnd = fgHwnd;
                    _fgElevated = false;
                    _fgAppName = "";
                }
                else
                {
                    if (_fgHwnd != fgHwnd)
                    {
                        // A pending sample for another window is dropped, but one already taken
                        // for this window survives.
                        if (_pendingFgHwnd != fgHwnd)
                        {
                            ClearPendingLocked();
                        }

                        if (_blocked && _blockedFgHwnd != fgHwnd)
                        {
                            wasBlocked |= SetBlockedLocked(false, "", nint.Zero);
                        }
                    }

                    _fgHwnd = fgHwnd;
                    _fgElevated = true;
                    if (!string.IsNullOrWhiteSpace(fgAppName))
                    {
                        _fgAppName = fgAppName.Trim();
                    }
                }
            }

            var verdict = ClassifySend(sent, expected);
            // With known elevation, a short send gives an immediate verdict if the foreground is
            // elevated. With unknown elevation, it is stored as an explicit-failure sample to be
            // confirmed later.
            if (verdict is WinSendInputVerdict.Partial or WinSendInputVerdict.Failed)
            {
                if (fgElevationKnown)
                {
                    ClearPendingLocked();
                    if (_fgElevated && _fgHwnd != nint.Zero)
                    {
                        return wasBlocked | SetBlockedLocked(true, string.IsNullOrWhiteSpace(fgAppName) ? _fgAppName : fgAppName, _fgHwnd);
                    }

                    return wasBlocked;
                }

                if (effectiveHwnd != nint.Zero)
                {
                    _hasPendingVerify = true;
                    _pendingExplicitFailure = true;
                    _pendingSampleId++;
                    _pendingFgHwnd = effectiveHwnd;
                    _pendingSendMonoMs = nowMonoMs;
                    _pendingSendTick32 = sendTick32;
                    _pendingLiiBefore = liiBefore;
                    _pendingHasCursor = hasCursor;
                    _pendingCursorX = cursorX;
                    _pendingCursorY = cursorY;
                    _pendingExpectCursorMove = expectCursorMove && hasCursor;
                    needsDeferredVerify = true;
                    pendingSampleId = _pendingSampleId;
                }

                return wasBlocked;
            }

            // A success into a non-elevated or absent foreground clears the verdict; the _blocked
            // check keeps SetBlockedLocked from running when nothing is set.
            if (fgElevationKnown &&
                (!_fgElevated || _fgHwnd == nint.Zero))
            {
                ClearPendingLocked();
                return wasBlocked |
                       (_blocked && SetBlockedLocked(false, "", nint.Zero));
            }

            if (effectiveHwnd == nint.Zero)
            {
                ClearPendingLocked();
                return wasBlocked;
            }

            // An open sample for this window is compared with this send's readings instead of
            // being replaced straight away.
            if (_hasPendingVerify && _pendingFgHwnd == effectiveHwnd && !_pendingExplicitFailure)
            {
                var cursorMoved = hasCursor && _pendingHasCursor &&
                                  (cursorX != _pendingCursorX || cursorY != _pendingCursorY);
                var liiChanged = hasLii && liiBefore != _pendingLiiBefore;
                // A moved cursor or a new last-input tick shows input is arriving, so the sample
                // and any verdict are cleared.
                if (cursorMoved || liiChanged)
                {
                    ClearPendingLocked();
                    if (_blocked)
                    {
                        wasBlocked |= SetBlockedLocked(false, "", nint.Zero);
                    }
                }
                else if (fgElevationKnown &&
                    _fgElevated &&
                    nowMonoMs - _pendingSendMonoMs >= SilentDropSettleMs)
                {
                    // Example: the pending send tick is 1000 and its last-input tick is 960; 1000
                    // minus 960 is 40, which is at least 20, so a current reading still at 960
                    // confirms the drop. The unchecked int cast keeps the difference right across
                    // 32-bit tick wraparound.
                    var liiUnchanged = hasLii && liiBefore == _pendingLiiBefore &&
                                       unchecked((int)(_pendingSendTick32 - liiBefore)) >= LastInputTickToleranceMs;
                    var cursorReady = _pendingExpectCursorMove && hasCursor && _pendingHasCursor &&
                                      cursorX == _pendingCursorX && cursorY == _pendingCursorY;
                    if (liiUnchanged || cursorReady)
                    {
                        // Without confirmation, the sample is cleared at 340 and a new one is
                        // started from this send below.
                        ClearPendingLocked();
                        return wasBlocked | SetBlockedLocked(true, string.IsNullOrWhiteSpace(fgAppName) ? _fgAppName : fgAppName, _fgHwnd);
                    }

                    ClearPendingLocked();
                }
                else if (nowMonoMs - _pendingSendMonoMs < SilentDropSettleMs)
                {
                    // Example: the first send at tick 1000 found last input at 990, only 10 ms
                    // old, too recent to count; this send at 1030 still finds 990, now 40 ms old,
                    // so the sample moves to this send with a new id and a fresh deferred check.
                    var liiStillGrowing = unchecked((int)(_pendingSendTick32 - _pendingLiiBefore)) >= LastInputTickToleranceMs;
                    if (!liiStillGrowing &&
                        hasLii &&
                        liiBefore == _pendingLiiBefore &&
                        unchecked((int)(sendTick32 - liiBefore)) >= LastInputTickToleranceMs)
                    {
                        _pendingSendTick32 = sendTick32;
                        _pendingSendMonoMs = nowMonoMs;
                        _pendingSampleId++;
                        if (expectCursorMove && hasCursor)
                        {
                            _pendingHasCursor = true;
                            _pendingCursorX = cursorX;
                            _pendingCursorY = cursorY;
                            _pendingExpectCursorMove = true;
                        }
                        needsDeferredVerify = true;
                        pendingSampleId = _pendingSampleId;
                        return wasBlocked;
                    }
                    // Otherwise the original sample is kept and no new check is requested; only a
                    // cursor-move expectation is added, and the first stored cursor position is
                    // kept if one exists.
                    if (expectCursorMove && hasCursor)
                    {
                        if (!_pendingHasCursor)
                        {
                            _pendingHasCursor = true;
                            _pendingCursorX = cursorX;
                            _pendingCursorY = cursorY;
                        }
                        _pendingExpectCursorMove = true;
                    }
                    return wasBlocked;
                }
                else
                {
                    // Past the settle time with elevation unknown or not elevated: the sample is
                    // dropped and replaced below.
                    ClearPendingLocked();
                }
            }
            else if (_hasPendingVerify && _pendingFgHwnd != effectiveHwnd)
            {
                // A sample for another window is discarded before this window's sample is started.
                ClearPendingLocked();
            }

            _hasPendingVerify = true;
            _pendingExplicitFailure = false;
            _pendingSampleId++;
            _pendingFgHwnd = effectiveHwnd;
            _pendingSendMonoMs = nowMonoMs;
            _pendingSendTick32 = sendTick32;
            _pendingLiiBefore = liiBefore;
            _pendingHasCursor = hasCursor;
            _pendingCursorX = cursorX;
            _pendingCursorY = cursorY;
            // Cursor movement is expected only when a cursor reading exists to compare against.
            _pendingExpectCursorMove = expectCursorMove && hasCursor;
            needsDeferredVerify = true;
            pendingSampleId = _pendingSampleId;
            return wasBlocked;
        }
    }

    /// <summary>
    /// Without a time or sample id, no retry is scheduled and whichever sample is pending gets
    /// judged.
    /// </summary>
    public bool CompleteDeferredVerify(
        nint currentFgHwnd,
        bool currentFgElevated,
        string currentFgAppName,
        bool selfElevated,
        bool hasLii,
        uint liiAfter,
        bool hasCursor,
        int cursorX,
        int cursorY)
    {
        return CompleteDeferredVerify(
            currentFgHwnd,
            currentFgElevated,
            currentFgAppName,
            selfElevated,
            hasLii,
            liiAfter,
            hasCursor,
            cursorX,
            cursorY,
            null,
            out _);
    }

    /// <summary>
    /// Returns whether the verdict changed. When retryDelayMs is above zero, nothing was decided
    /// and the caller should call again after that delay with the same sample id.
    /// </summary>
    public bool CompleteDeferredVerify(
        nint currentFgHwnd,
        bool currentFgElevated,
        string currentFgAppName,
        bool selfElevated,
        bool hasLii,
        uint liiAfter,
        bool hasCursor,
        int cursorX,
        int cursorY,
        long? nowMonoMs,
        out int retryDelayMs,
        long? expectedSampleId = null)
    {
        retryDelayMs = 0;
        lock (_lock)
        {
            if (!_hasPendingVerify)
            {
                return false;
            }

            // The id of a superseded sample no longer matches, so the newer sample is left for its
            // own check.
            if (expectedSampleId.HasValue && _pendingSampleId != expectedSampleId.Value)
            {
                return false;
            }

            if (selfElevated || currentFgHwnd == nint.Zero || !currentFgElevated)
            {
                ClearPendingLocked();
                _fgHwnd = currentFgHwnd;
                _fgElevated = false;
                _fgAppName = "";
                return _blocked && SetBlockedLocked(false, "", nint.Zero);
            }

            // The foreground moved to another elevated window: the sample is dropped, and the
            // verdict survives only if it belongs to that window.
            if (currentFgHwnd != _pendingFgHwnd)
            {
                ClearPendingLocked();
                _fgHwnd = currentFgHwnd;
                _fgElevated = true;
                _fgAppName = NormalizeAppName(currentFgAppName);
                return _blocked && _blockedFgHwnd != currentFgHwnd
                    ? SetBlockedLocked(false, "", nint.Zero)
                    : false;
            }

            _fgHwnd = currentFgHwnd;
            _fgElevated = true;
            if (!string.IsNullOrWhiteSpace(currentFgAppName))
            {
                _fgAppName = currentFgAppName.Trim();
            }

            // An earlier short send is confirmed now that the same window is still the elevated
            // foreground.
            if (_pendingExplicitFailure)
            {
                ClearPendingLocked();
                return SetBlockedLocked(
                    true,
                    string.IsNullOrWhiteSpace(currentFgAppName) ? _fgAppName : currentFgAppName,
                    currentFgHwnd);
            }

            var cursorMoved =
                hasCursor && _pendingHasCursor && (cursorX != _pendingCursorX || cursorY != _pendingCursorY);
            var liiChanged = hasLii && liiAfter != _pendingLiiBefore;
            if (cursorMoved || liiChanged)
            {
                ClearPendingLocked();
                return _blocked && SetBlockedLocked(false, "", nint.Zero);
            }

            if (nowMonoMs.HasValue)
            {
                // Example: the sample is 10 ms old, so retryDelayMs is 32 minus 10 plus 4, or 26.
                // A negative age skips the retry and judges at once.
                var pendingAgeMs = nowMonoMs.Value - _pendingSendMonoMs;
                if (pendingAgeMs >= 0 && pendingAgeMs < SilentDropSettleMs)
                {
                    retryDelayMs = Math.Max(4, (int)(SilentDropSettleMs - pendingAgeMs) + 4);
                    return false;
                }
            }

            // The sample is used up whatever the outcome. Here the last-input tick counts only if
            // it was already at least 20 ms old at the send itself.
            ClearPendingLocked();
            var liiReady = hasLii && liiAfter == _pendingLiiBefore &&
                           unchecked((int)(_pendingSendTick32 - _pendingLiiBefore)) >= LastInputTickToleranceMs;
            var cursorReady = _pendingExpectCursorMove && hasCursor && _pendingHasCursor &&
                              cursorX == _pendingCursorX && cursorY == _pendingCursorY;
            if (liiReady || cursorReady)
            {
                return SetBlockedLocked(
                    true,
                    string.IsNullOrWhiteSpace(currentFgAppName) ? _fgAppName : currentFgAppName,
                    currentFgHwnd);
            }

            // Readings too uncertain to judge leave any existing verdict untouched.
            return false;
        }
    }

    /// <summary>
    /// Resets the foreground as well as the sample and verdict; returns true if a verdict was
    /// cleared.
    /// </summary>
    public bool ClearOnEscapeOrRelease()
    {
        lock (_lock)
        {
            ClearPendingLocked();
            _fgElevated = false;
            _fgAppName = "";
            _fgHwnd = nint.Zero;
            return SetBlockedLocked(false, "", nint.Zero);
        }
    }

    /// <summary>
    /// The caller must hold _lock. A change is measured on the flag and name only, so moving a
    /// verdict to another window with the same name returns false.
    /// </summary>
    private bool SetBlockedLocked(bool blocked, string appName, nint fgHwnd)
    {
        var normalizedApp = blocked ? NormalizeAppName(appName) : "";
        var normalizedHwnd = blocked ? fgHwnd : nint.Zero;
        var changed = _blocked != blocked ||
                      !string.Equals(_blockedAppName, normalizedApp, StringComparison.Ordinal);

        _blocked = blocked;
        _blockedAppName = normalizedApp;
        _blockedFgHwnd = normalizedHwnd;
        return changed;
    }
}
