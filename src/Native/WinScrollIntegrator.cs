/*
 * Two accumulators that turn gesture deltas into integer wheel values and zoom steps.
 * WinScrollIntegrator scales each packet by the Windows wheel-lines and wheel-chars settings and
 * adds it to per-axis remainders. It emits the whole part and keeps the fraction, and it clears
 * the remainders at gesture start, after an idle gap, on a direction flip or on an empty end
 * packet. WinMagnifyIntegrator sums pinch deltas and emits one ±120 step whenever the sum crosses
 * a threshold.
 */
using System;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

/// <summary>
/// Smooth wheel deltas using the macOS accumulator model.
/// Positive logical dy follows MR (finger down / content up) via WheelDelta = dy × scale.
/// Remainder accumulates across packets for sub-notch motion; sub-notch ticks accumulate
/// silently without calibration so remainder builds properly for smooth one-notch-per-gesture output.
/// </summary>
public sealed class WinScrollIntegrator
{
    public const double BaseVerticalScrollScale = 2.0;
    public const double BaseHorizontalScrollScale = 2.0;
    /// <summary>
    /// Each emitted value is clamped to this bound after the remainder is reduced, so any excess is
    /// lost rather than carried.
    /// </summary>
    public const int MaxWheelStep = 960;
    public const long IdleResetMs = 420;   // new scroll gesture if packets stop this long

    private double _accX;
    private double _accY;
    private long _lastStepTickMs;

    public double RemainderX => _accX;
    public double RemainderY => _accY;

    public void Reset()
    {
        _accX = 0.0;
        _accY = 0.0;
        _lastStepTickMs = 0;
    }

    /// <summary>Match Mac loadWindowsScrollPlatform sensitivity scaling.</summary>
    public static double ComputeEffectiveScale(double baseScale, uint linesOrChars)
    {
        // Three lines or chars leave the base scale unchanged; fewer scroll faster and more scroll
        // slower. Values of 0 or above 12 keep the base. Example: base 2 with 1 line gives 6, and
        // with 6 lines gives 1.
        if (linesOrChars < 1 || linesOrChars > 12) return baseScale;
        return baseScale * (3.0 / linesOrChars);
    }

    public bool Step(
        double dx,
        double dy,
        MRScrollPhase phase,
        MRScrollPhase momentum,
        uint wheelScrollLines,
        uint wheelScrollChars,
        out int wheelX,
        out int wheelY,
        long nowTickMs = 0)
    {
        wheelX = 0;
        wheelY = 0;
        if (!double.IsFinite(dx) || !double.IsFinite(dy)) return false;

        // A tick of 0 turns off idle detection for this call and leaves the stored tick unchanged.
        // Otherwise a gap of 420 ms or more starts a new gesture.
        var isNewSession = nowTickMs > 0
            && _lastStepTickMs > 0
            && nowTickMs - _lastStepTickMs >= IdleResetMs;
        if (nowTickMs > 0) _lastStepTickMs = nowTickMs;

        if (phase == MRScrollPhase.Began || phase == MRScrollPhase.MayBegin || isNewSession)
        {
            _accX = 0.0;
            _accY = 0.0;
        }

        var scaleV = ComputeEffectiveScale(BaseVerticalScrollScale, wheelScrollLines);
        var scaleH = ComputeEffectiveScale(BaseHorizontalScrollScale, wheelScrollChars);

        var stepY = Math.Clamp(dy, -10_000, 10_000) * scaleV;
        // Inputs are limited to ±10,000 before scaling. The horizontal axis is negated, so
        // positive dx yields negative wheelX.
        var stepX = -Math.Clamp(dx, -10_000, 10_000) * scaleH;

        // Direction-flip zero: if the incoming step opposes the current accumulator sign
        // (user reversing scroll without lifting finger), zero the remainder first so
        // the new direction begins sub-notch accumulation honestly instead of
        // releasing stale opposite-direction remainder.
        if ((stepY > 0.0 && _accY < 0.0) || (stepY < 0.0 && _accY > 0.0)) _accY = 0.0;
        if ((stepX > 0.0 && _accX < 0.0) || (stepX < 0.0 && _accX > 0.0)) _accX = 0.0;

        // Example at scale 2: dy 0.3 gives 0.6 and sends nothing; a second dy 0.3 gives 1.2, which
        // sends 1 and keeps 0.2.
        _accY += stepY;
        _accX += stepX;

        // Truncate toward zero, emit the whole part, keep the remainder for the next step.
        var emitY = _accY > 0.0 ? (int)Math.Truncate(_accY + 1e-9)
                  : _accY < 0.0 ? (int)Math.Truncate(_accY - 1e-9)
                  : 0;
        var emitX = _accX > 0.0 ? (int)Math.Truncate(_accX + 1e-9)
                  : _accX < 0.0 ? (int)Math.Truncate(_accX - 1e-9)
                  : 0;

        _accY -= emitY;
        _accX -= emitX;
        if (Math.Abs(_accY) < 1e-9) _accY = 0.0;
        if (Math.Abs(_accX) < 1e-9) _accX = 0.0;

        wheelY = Math.Clamp(emitY, -MaxWheelStep, MaxWheelStep);
        wheelX = Math.Clamp(emitX, -MaxWheelStep, MaxWheelStep);

        var isEnd = phase == MRScrollPhase.Ended
            || phase == MRScrollPhase.Cancelled
            || momentum == MRScrollPhase.Ended
            || momentum == MRScrollPhase.Cancelled;
        // An end packet that carries motion still emits and keeps its remainder; only an end
        // packet with no motion clears it.
        if (isEnd && dx == 0.0 && dy == 0.0)
        {
            _accX = 0.0;
            _accY = 0.0;
        }

        return wheelX != 0 || wheelY != 0;
    }
}

/// <summary>
/// Mac trackpad pinch → Ctrl+wheel style zoom steps of 120 Win units.
/// Accumulates float remainder across packets; clamps each delta to ±10.
/// </summary>
public sealed class WinMagnifyIntegrator
{
    /// <summary>Emit one 120-unit CtrlWheel up / CtrlWheel down per this accumulated factor change.</summary>
    public const double StepThreshold = 0.14;

    /// <summary>
    /// A gap longer than this between calls starts a new pinch and drops the sum.
    /// </summary>
    public const long IdleResetMs = 160;

    private double _acc;
    /// <summary>
    /// 0 means no pinch is in progress; it is reset to 0 when a pinch ends.
    /// </summary>
    private long _lastEventTickMs;

    public void Reset()
    {
        _acc = 0.0;
        _lastEventTickMs = 0;
    }

    /// <summary>
    /// Feed one magnifyrelative delta. Returns signed Win units (positive = zoom in, negative = zoom out).
    /// Emits 120 only when accumulated pinch has crossed StepThreshold this session.
    /// </summary>
    public int Step(double delta, MRScrollPhase phase, long nowTickMs)
    {
        if (!double.IsFinite(delta)) return 0;
        // The first call, and any call more than 160 ms after the previous one, starts a new
        // session.
        var isNewSession = _lastEventTickMs == 0 || nowTickMs - _lastEventTickMs > IdleResetMs;
        _lastEventTickMs = nowTickMs;

        if (phase == MRScrollPhase.Began || isNewSession) _acc = 0.0;

        _acc += Math.Clamp(delta, -10.0, 10.0);

        int winDelta;
        // At most one ±120 step comes out per call, and the sum is then cleared, so overshoot is
        // dropped. Example: deltas of 0.05 emit 120 on the third call, and a single 0.5 also emits
        // only 120.
        if (_acc >= StepThreshold) winDelta = 120;
        else if (_acc <= -StepThreshold) winDelta = -120;
        else winDelta = 0;

        if (winDelta != 0) _acc = 0.0;

        var isEnd = phase == MRScrollPhase.Ended || phase == MRScrollPhase.Cancelled;
        // Clearing the tick makes the next call start a new session.
        if (isEnd) { _acc = 0.0; _lastEventTickMs = 0; }

        return winDelta;
    }
}
