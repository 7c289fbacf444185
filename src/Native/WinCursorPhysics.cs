/*
 * Stateless pointer math shared by the integrators. It covers a speed-dependent gain curve,
 * gain-scaled deltas measured against a 120 Hz frame, a per-monitor cursor scale, a table from the
 * Windows mouse-speed setting to a multiplier, nearest-monitor clamping, and pixel-to-absolute
 * coordinate conversion. StepAbsolute calls ComputeAcceleratedLogicalDelta, then
 * FindMonitorForPoint and ClampToMonitors on each packet. No state is kept, so calls may come in
 * any order.
 */
using System;
using System.Collections.Generic;

namespace HiddenPadWin.Native;

/// <summary>
/// Pure pointer math mirroring the macOS receiver (AirLogicalInput + WindowsCursorPointerDelivery).
/// Keep thresholds and gain curve in lock-step with mac/HiddenPad/AirLogicalInput.swift.
/// </summary>
public static class WinCursorPhysics
{
    /// <summary>
    /// Speeds are measured per frame of this length, about 8.333 ms. Packets sent at other rates
    /// then get the same gain for the same real speed.
    /// </summary>
    public const double ReferenceFrameMs = 1000.0 / 120.0;

    /// <summary>Logical points/s → dimensionless level (0.65…8.50), same as Swift.</summary>
    public static double ComputeCursorGain(double speed)
    {
        // Negative, zero, NaN or infinite speeds count as 0. The curve starts at 0.65 at rest, and
        // its fast term is about 97% saturated by speed 3. The slow term keeps growing well past
        // 14, so the sum approaches 8.5. Example: speed 5 gives about 0.65 + 0.80 + 2.12 = 3.57.
        var s = double.IsFinite(speed) && speed > 0 ? speed : 0;
        return 0.65 + 0.8 * (1.0 - Math.Exp(-s / 0.85)) + 7.05 * (1.0 - Math.Exp(-s / 14.0));
    }

    /// <summary>
    /// Accelerate a logical delta using send-to-send Δt. Returns scaled delta and gain.
    /// dtMs=0 means absent/small-move packet — use 8.333 ms reference (120 Hz), not 1 ms.
    /// </summary>
    public static (double AccDx, double AccDy, double Gain) ComputeAcceleratedLogicalDelta(
        double dx, double dy, ushort dtMs = 0, double? gainOverride = null)
    {
        if (!double.IsFinite(dx) || !double.IsFinite(dy) || (dx == 0 && dy == 0))
        {
            // Zero gain with zero deltas lets StepAbsolute and StepRelative stop early.
            return (0, 0, 0);
        }

        dx = Math.Clamp(dx, -100_000, 100_000);
        dy = Math.Clamp(dy, -100_000, 100_000);

        double gain;
        // A positive finite override replaces the curve and ignores dtMs. Zero, negative or
        // non-finite overrides fall back to the curve.
        if (gainOverride is > 0 and var o && double.IsFinite(o))
        {
            gain = o;
        }
        else
        {
            // Both 0 and 8 mean one reference frame. The 0.35 floor limits how far a short
            // interval can inflate speed, so 1 ms and 2 ms both count as 0.35 frames. Example: dx
            // 3, dy 4 at dtMs 16 gives a ratio of 1.92 and speed 2.6 instead of 5.
            var effectiveDtMs = dtMs == 0 || dtMs == 8 ? ReferenceFrameMs : Math.Clamp((double)dtMs, 1, 100);
            var frameRatio = Math.Max(0.35, effectiveDtMs / ReferenceFrameMs);
            var speed = Math.Sqrt(dx * dx + dy * dy) / frameRatio;
            gain = ComputeCursorGain(speed);
        }

        // A second clamp after scaling keeps outputs within ±100,000, and a non-finite product is
        // reported as no motion.
        var accDx = Math.Clamp(dx * gain, -100_000, 100_000);
        var accDy = Math.Clamp(dy * gain, -100_000, 100_000);
        return double.IsFinite(accDx) && double.IsFinite(accDy)
            ? (accDx, accDy, gain)
            : (0, 0, 0);
    }

    /// <summary>Cursor scale (1–4×) from monitor DPI and physical size, larger on 4K HiDPI.</summary>
    public static double ComputeDisplayCursorScale(uint dpiX, int physicalWidth, int physicalHeight)
    {
        // The result is the larger of DPI/96 and the panel size relative to 2560×1440 on its
        // tighter axis, kept within 1–4. Example: 3840×2160 at 96 DPI gives 1.5, and 1920×1080 at
        // 96 DPI gives 1.0.
        double dpi = dpiX >= 96 ? dpiX / 96.0 : 1.0;
        var area = Math.Min(
            Math.Max(1, Math.Max(physicalWidth, physicalHeight)) / 2560.0,
            Math.Max(1, Math.Min(physicalWidth, physicalHeight)) / 1440.0);
        return Math.Clamp(Math.Max(dpi, area), 1.0, 4.0);
    }

    /// <summary>
    /// Approximate Windows Enhance-Pointer-Precision multiplier for receiver-side SendInput.
    /// SPI 10 (default) maps to 1.0; lower sensitivity (1–9) reduces speed, higher (11–20) increases.
    /// </summary>
    public static double WindowsMouseSpeedMultiplier(int spiSpeed)
        => spiSpeed switch
        {
            <= 1 => 0.03125,
            2 => 0.0625,
            3 => 0.125,
            4 => 0.25,
            5 => 0.375,
            6 => 0.5,
            7 => 0.625,
            8 => 0.75,
            9 => 0.875,
            10 => 1.0,
            11 => 1.25,
            12 => 1.5,
            13 => 1.75,
            14 => 2.0,
            15 => 2.25,
            16 => 2.5,
            17 => 2.75,
            18 => 3.0,
            19 => 3.25,
            _ => 3.5,
        };

    /// <summary>
    /// Shares ClampToMonitors' search, so a point that is off every screen reports the monitor it
    /// would be clamped onto.
    /// </summary>
    public static DisplayCursorMetrics FindMonitorForPoint(double x, double y, IReadOnlyList<DisplayCursorMetrics> monitors)
    {
        var (_, _, monitor) = ClampToMonitors(x, y, monitors);
        return monitor;
    }

    public static (double X, double Y, DisplayCursorMetrics Monitor) ClampToMonitors(double x, double y,
        IReadOnlyList<DisplayCursorMetrics> monitors)
    {
        // With no monitors the point passes through unclamped, paired with a default metric at
        // scale 1.
        if (monitors.Count == 0)
        {
            return (x, y, new DisplayCursorMetrics(0, 0, 1920, 1080, 96, 1.0));
        }

        foreach (var m in monitors)
        {
            // The half-pixel offsets test the pixel the point rounds to with Floor(v + 0.5). A
            // point at Right - 0.5 therefore already belongs to the next monitor.
            if (x >= m.Left - 0.5 && x < m.Right - 0.5 && y >= m.Top - 0.5 && y < m.Bottom - 0.5)
            {
                return (x, y, m);
            }
        }

        // When the point is on no monitor, it is clamped to each monitor and the smallest squared
        // distance wins, with ties keeping the earlier monitor. Example: with monitors spanning
        // Left/Right 0/1920 and 1920/3840, x = 4000 becomes 3839 on the second.
        var target = monitors[0];
        var bestX = Math.Clamp(x, target.Left, target.Right - 1);
        var bestY = Math.Clamp(y, target.Top, target.Bottom - 1);
        var bestDist = (x - bestX) * (x - bestX) + (y - bestY) * (y - bestY);
        for (var i = 1; i < monitors.Count; i++)
        {
            var m = monitors[i];
            var cx = Math.Clamp(x, m.Left, m.Right - 1);
            var cy = Math.Clamp(y, m.Top, m.Bottom - 1);
            var dist = (x - cx) * (x - cx) + (y - cy) * (y - cy);
            if (dist < bestDist)
            {
                bestDist = dist;
                target = m;
                bestX = cx;
                bestY = cy;
            }
        }

        return (bestX, bestY, target);
    }

    /// <summary>Logical pixel → SendInput absolute normalized space (0–65535) covering the whole virtual desktop.</summary>
    public static (int X, int Y) PixelToNormalizedVirtualDesktop(int px, int py,
        int vx, int vy, int vw, int vh)
    {
        // The +0.5 targets the pixel centre before scaling into 65536 steps, and the result is
        // clamped to 0–65535. A width or height of 1 or less maps to 0. Example: px 960 on a
        // 1920-wide desktop at vx 0 gives floor(960.5 × 65536 / 1920) = 32785.
        var w = Math.Max(1, vw);
        var h = Math.Max(1, vh);
        var nx = w == 1 ? 0 : Math.Clamp((int)Math.Floor((px - vx + 0.5) * 65536.0 / w), 0, 65535);
        var ny = h == 1 ? 0 : Math.Clamp((int)Math.Floor((py - vy + 0.5) * 65536.0 / h), 0, 65535);
        return (nx, ny);
    }
}
