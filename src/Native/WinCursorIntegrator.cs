/*
 * Turns each packet's smoothed, accelerated delta into either an absolute target pixel or integer
 * relative counts. StepAbsolute keeps a double-precision virtual position and remembers the last
 * 32 emitted pixels. It re-anchors to the live cursor when none of those pixels explains where the
 * cursor now is. StepRelative carries fractional counts instead and clears the absolute anchor, so
 * the next absolute step re-anchors. Both paths share the jitter filter and the last-move tick,
 * and they expect a non-decreasing millisecond tick.
 */
using System;
using System.Collections.Generic;

namespace HiddenPadWin.Native;

/// <summary>
/// Absolute cursor integrator. Tracks a virtual position so that rapid sustained motion
/// (finger held while panning, etc.) always advances the cursor instead of stalling on
/// rounding-to-zero. Also keeps a ring buffer of recent emitted positions so that
/// arrivals of LL_MOUSE_ALTERNATE echoes (same coords as our own fake injection) are
/// suppressed—mapping what Windows mirrors back to avoid infinite feedback loops.
/// </summary>
public sealed class WinCursorIntegrator
{
    private const int RecentRingSize = 32;
    private const int DragExternalWarpThresholdPx = 240;
    /// <summary>
    /// A gap at least this long since the last move re-anchors the absolute position when no button
    /// is held. It also drops the relative remainder.
    /// </summary>
    private const long IdleResyncMs = 250;

    /// <summary>
    /// _recentHead is the next slot to overwrite and _recentCount is how many slots are valid, up
    /// to 32.
    /// </summary>
    private readonly (int X, int Y)[] _recentEmits = new (int, int)[RecentRingSize];
    private int _recentCount;
    private int _recentHead;

    private int _lastEmitX, _lastEmitY;
    private double _virtX, _virtY;
    /// <summary>
    /// Fractional relative counts not yet sent; after each StepRelative they stay below one in
    /// magnitude.
    /// </summary>
    private double _relAccX, _relAccY;

    // Raw accumulated delta and filtered output used to build the next emit.
    // Speed is low-pass filtered before setting cutoff, so the cursor leads during active
    // motion but settles smoothly the moment fast jitter slows.
    private double _rawAccX, _rawAccY;      // raw logical delta accumulated at receiver
    private double _filtAccX, _filtAccY;    // IIR output applied to cursor
    private double _filtSpeedHat;           // LP-filtered speed for adaptive cutoff
    private bool _hasVirtPos;
    private bool _hasLastEmit;
    private long _lastMoveTickMs;           // last moving step (idle timer uses this, not smooth)
    private long _lastSmoothTickMs;         // per-sample dt for adaptive IIR

    public double VirtualX => _virtX;
    public double VirtualY => _virtY;
    public double RelativeRemainderX => _relAccX;
    public double RelativeRemainderY => _relAccY;

    /// <summary>
    /// Resets the adaptive low-pass filter in acceleration space.
    /// Active motion: fast, low-lag (cutoff rises with speedHat). Slow motion /
    /// jitter: cutoff drops toward 22 Hz.
    /// </summary>
    private void ResetMicroSmooth()
    {
        _rawAccX = 0.0;
        _rawAccY = 0.0;
        _filtAccX = 0.0;
        _filtAccY = 0.0;
        _filtSpeedHat = 0.0;
        _lastSmoothTickMs = 0;
    }

    /// <summary>
    /// The filter runs on the running sum of input rather than on each delta, and it returns the
    /// change in the filtered sum. Output therefore lags but adds up to the same total while
    /// samples keep coming, and any gap still open when a reset happens is dropped. Example: a
    /// first sample of dx 1 at 8.333 ms gives speed 120, fc 65.2 Hz and g about 0.77, so 0.77 goes
    /// out now and 0.23 waits.
    /// </summary>
    private (double X, double Y) ApplyMicroSmooth(double dx, double dy, ushort dtMs, long nowTickMs)
    {
        // Reset on new movement session.
        if (_lastSmoothTickMs == 0 || nowTickMs < _lastSmoothTickMs
            || nowTickMs - _lastSmoothTickMs > 50)
        {
            // Runs on the first sample, when the tick goes backwards, or after more than 50 ms
            // without a sample.
            ResetMicroSmooth();
        }
        _lastSmoothTickMs = nowTickMs;

        double fs = dtMs == 0 || dtMs == 8
            ? WinCursorPhysics.ReferenceFrameMs
            : Math.Clamp((double)dtMs, 1.0, 100.0);
        // dtMs is read as in the gain path but kept within 3–40 ms, so the speed estimate and
        // coefficient stay bounded.
        double dt = Math.Clamp(fs / 1000.0, 0.003, 0.04);

        _rawAccX += dx;
        _rawAccY += dy;

        // Estimate speed from the current stroke using send Δt.
        double speed = Math.Sqrt(dx * dx + dy * dy) / dt;
        // The first sample after a reset seeds the estimate directly; later samples blend 55% new
        // with 45% old.
        _filtSpeedHat = _filtSpeedHat <= 0.001
            ? speed
            : 0.55 * speed + 0.45 * _filtSpeedHat;

        // Cutoff grows with stroke speed, starting at 22 Hz at rest.
        const double baseFc = 22.0;
        const double fcPerUnit = 0.36;
        double fc = baseFc + fcPerUnit * _filtSpeedHat;

        // Filter coefficient: g = 1 / (1 + 1 / (2π fc dt))
        double omega = 2.0 * Math.PI * fc * dt;
        double ratio = 1.0 / omega;
        // g lies between 0 and 1 and approaches 1 as fc·dt grows, so faster strokes or longer
        // intervals release more of the gap at once.
        double g = 1.0 / (1.0 + ratio);

        double filtX = _filtAccX + g * (_rawAccX - _filtAccX);
        double filtY = _filtAccY + g * (_rawAccY - _filtAccY);

        double stepX = filtX - _filtAccX;
        double stepY = filtY - _filtAccY;
        _filtAccX = filtX;
        _filtAccY = filtY;

        return (stepX, stepY);
    }

    /// <summary>
    /// Clears everything, including the relative remainder and the move tick, so the next step of
    /// either kind starts fresh.
    /// </summary>
    public void Reset()
    {
        _hasVirtPos = false;
        _hasLastEmit = false;
        _recentCount = 0;
        _recentHead = 0;
        _relAccX = 0.0;
        _relAccY = 0.0;
        _lastMoveTickMs = 0;
        ResetMicroSmooth();
    }

    /// <summary>
    /// Drops the anchor, echo history and filter, but keeps the relative remainder and the move
    /// tick.
    /// </summary>
    public void InvalidateLastEmit()
    {
        _hasVirtPos = false;
        _hasLastEmit = false;
        _recentCount = 0;
        _recentHead = 0;
        ResetMicroSmooth();
    }

    /// <summary>
    /// Call when the OS cursor moved outside our Air injections (alt-extension on Windows),
    /// so the virtual position and echo suppression follow the real cursor.
    /// </summary>
    public void SyncExternalPosition(int x, int y, long nowTickMs)
    {
        _virtX = x;
        _virtY = y;
        _hasVirtPos = true;
        _lastEmitX = x;
        _lastEmitY = y;
        _hasLastEmit = true;
        _recentCount = 0;
        _recentHead = 0;
        // The ring is cleared and then seeded with the synced pixel, so the next echo check passes
        // while the cursor stays there.
        RecordRecentEmit(x, y);
        _relAccX = 0.0;
        _relAccY = 0.0;
        _lastMoveTickMs = nowTickMs;
        ResetMicroSmooth();
    }

    /// <summary>
    /// Integrate a logical delta through our virtual position. Returns true when a new
    /// integer target should be emitted via SendInput (dedup against last emit).
    /// liveCursorX/Y is the current OS cursor used once to anchor the integrator.
    /// monitors are the enumerated displays so each step can scale by the target monitor's
    /// effective cursor scale (virtual path).
    /// </summary>
    public bool StepAbsolute(
        double dx, double dy,
        ushort dtMs,
        double? gainOverride,
        int liveCursorX, int liveCursorY,
        bool anyButtonHeld,
        long nowTickMs,
        IReadOnlyList<DisplayCursorMetrics> monitors,
        out int emitX, out int emitY)
    {
        // Early returns leave the live cursor position in the outputs.
        emitX = liveCursorX;
        emitY = liveCursorY;

        // Micro jitter filter, applied whenever no gain override is given: adaptive
        // low-pass IIR in integrated-acceleration space, no extra emit latency.
        if (!gainOverride.HasValue && double.IsFinite(dx) && double.IsFinite(dy)
            && (dx != 0.0 || dy != 0.0))
        {
            var smoothed = ApplyMicroSmooth(dx, dy, dtMs, nowTickMs);
            dx = smoothed.X;
            dy = smoothed.Y;
        }

        var (accDx, accDy, _) = WinCursorPhysics.ComputeAcceleratedLogicalDelta(dx, dy, dtMs, gainOverride);
        if (accDx == 0 && accDy == 0)
        {
            return false;
        }

        // The anchor is rebuilt in three cases: when there is none, after a 250 ms idle gap with
        // no button held, or when the live cursor is farther than the tolerance on either axis
        // from every remembered emit. The tolerance is 2 px normally and 240 px while a button is
        // held.
        var needsResync = !_hasVirtPos
            || (nowTickMs - _lastMoveTickMs >= IdleResyncMs && !anyButtonHeld);

        // During drag, only resync when the OS really moved the pointer far away (shared mouse /
        // external warp) - not on tiny divergence while the button is held.
        if (!_hasVirtPos
            || needsResync
            || (anyButtonHeld && !MatchesAnyRecentEmit(liveCursorX, liveCursorY, DragExternalWarpThresholdPx))
            || (!anyButtonHeld && !MatchesAnyRecentEmit(liveCursorX, liveCursorY, 2)))
        {
            SyncExternalPosition(liveCursorX, liveCursorY, nowTickMs);
        }

        // Scale comes from the monitor under the current virtual position, not the destination,
        // and the sum is pulled back onto the nearest screen.
        var monitor = WinCursorPhysics.FindMonitorForPoint(_virtX, _virtY, monitors);
        var scale = monitor.EffectiveScale;
        var (clampedX, clampedY, _) = WinCursorPhysics.ClampToMonitors(
            _virtX + accDx * scale,
            _virtY + accDy * scale,
            monitors);
        _virtX = clampedX;
        _virtY = clampedY;
        _lastMoveTickMs = nowTickMs;

        // Floor(v + 0.5) matches ClampToMonitors' half-pixel test, so the emitted pixel stays on
        // the monitor the position was clamped to. Example: 100.4 plus a scaled 0.3 gives 100.7
        // and emits 101.
        emitX = (int)Math.Floor(_virtX + 0.5);
        emitY = (int)Math.Floor(_virtY + 0.5);

        // When the rounded pixel equals the last one sent, the step returns false and records
        // nothing.
        if (_hasLastEmit && emitX == _lastEmitX && emitY == _lastEmitY)
        {
            // Virtual pos can advance sub-pixel within the same integer (fine for motion).
            return false;
        }

        _lastEmitX = emitX;
        _lastEmitY = emitY;
        _hasLastEmit = true;
        RecordRecentEmit(emitX, emitY);
        return true;
    }

    /// <summary>
    /// Windows-native relative mouse integration.
    /// Accumulates gain-boosted + Windows-speed-factor float delta so low-speed
    /// Enhance-Pointer-Precision is never under-applied: each physical packet is
    /// scaled by (virtualDisplayScale / windowsMouseSpeedFactor). At speed 10 (factor=1.0)
    /// the output equals the virtual pixel count exactly.
    /// Never reads cursor position, avoids LL_MOUSE_ALTERNATE feedback loops.
    /// Fractional remainder carried to next packet for sub-pixel consistency.
    /// </summary>
    public bool StepRelative(
        double dx, double dy,
        ushort dtMs,
        double? gainOverride,
        double displayScale,
        double windowsSpeedFactor,
        long nowTickMs,
        out int relX, out int relY)
    {
        relX = 0;
        relY = 0;

        if (!gainOverride.HasValue && double.IsFinite(dx) && double.IsFinite(dy)
            && (dx != 0.0 || dy != 0.0))
        {
            var smoothed = ApplyMicroSmooth(dx, dy, dtMs, nowTickMs);
            dx = smoothed.X;
            dy = smoothed.Y;
        }

        var (accDx, accDy, _) = WinCursorPhysics.ComputeAcceleratedLogicalDelta(dx, dy, dtMs, gainOverride);
        if (accDx == 0 && accDy == 0)
        {
            return false;
        }

        // The remainder is dropped before the first move and after 250 ms without one. Unlike the
        // absolute path, held buttons make no difference here.
        if (_lastMoveTickMs == 0 || nowTickMs - _lastMoveTickMs >= IdleResyncMs)
        {
            _relAccX = 0.0;
            _relAccY = 0.0;
        }

        // Windows-native pixel output: virtualDisplayScale / windowsSpeedFactor.
        // factor=1.0 (speed 10, default) → 1:1 with the display-scaled delta.
        var safeDs = double.IsFinite(displayScale) ? Math.Clamp(displayScale, 1.0, 4.0) : 1.0;
        // Display scale is kept within 1–4 and the speed factor within 0.25–3.5, so a multiplier
        // below 0.25 acts as 0.25. Example: scale 1.5 and factor 1 turn accDx 2.4 into 3.6, which
        // sends 3 and keeps 0.6.
        var safeSf = double.IsFinite(windowsSpeedFactor) ? Math.Clamp(windowsSpeedFactor, 0.25, 3.5) : 1.0;
        var scaleFactor = safeDs / safeSf;
        _relAccX += accDx * scaleFactor;
        _relAccY += accDy * scaleFactor;

        // Whole counts go out, truncated toward zero, and the fraction waits for the next packet
        // so slow motion still adds up.
        relX = TruncateEps(_relAccX);
        relY = TruncateEps(_relAccY);

        _relAccX -= relX;
        _relAccY -= relY;
        if (Math.Abs(_relAccX) < 1e-9) _relAccX = 0.0;
        if (Math.Abs(_relAccY) < 1e-9) _relAccY = 0.0;

        _lastMoveTickMs = nowTickMs;

        // Invalidate virtual position so any absolute fallback will do a fresh GetCursorPos
        // sync rather than using a stale origin.
        _hasVirtPos = false;
        _hasLastEmit = false;
        _recentCount = 0;

        // Returns false when both counts truncate to zero, even though the remainder and move tick
        // were updated.
        return relX != 0 || relY != 0;
    }

    /// <summary>
    /// The 1e-9 nudge away from zero lets a value a rounding error short of an integer, such as
    /// 2.9999999999, count as that integer.
    /// </summary>
    private static int TruncateEps(double v)
    {
        const double eps = 1e-9;
        if (v > 0)
        {
            return (int)Math.Truncate(v + eps);
        }
        if (v < 0)
        {
            return (int)Math.Truncate(v - eps);
        }
        return 0;
    }

    /// <summary>
    /// Once 32 entries are held, each new one overwrites the oldest.
    /// </summary>
    private void RecordRecentEmit(int x, int y)
    {
        _recentEmits[_recentHead] = (x, y);
        _recentHead = (_recentHead + 1) % RecentRingSize;
        if (_recentCount < RecentRingSize)
        {
            _recentCount++;
        }
    }

    /// <summary>
    /// Slot order does not matter; any valid entry within tol on both axes counts as a match.
    /// </summary>
    private bool MatchesAnyRecentEmit(int x, int y, int tol)
    {
        for (var i = 0; i < _recentCount; i++)
        {
            if (Math.Abs(_recentEmits[i].X - x) <= tol && Math.Abs(_recentEmits[i].Y - y) <= tol)
            {
                return true;
            }
        }
        return false;
    }
}
