/*
 * Works out where a straight pointer move from (x0, y0) to (x1, y1) enters and leaves terrain
 * cells, with t running from 0 at the start to 1 at the end. TryIntersect clips the segment
 * against one rectangle with the slab method. Solve runs that test for every cell, orders the hits
 * by entry time, drops re-entries into the active cell and cells that enclose it, and also reports
 * the smallest cell holding the endpoint. No state is kept between calls.
 */
using System;
using System.Collections.Generic;

namespace HiddenPadWin.Native;

/// <summary>T-Clock-Solver — Swift TerrainSegmentSolver 1:1.</summary>
internal static class WinTerrainSegmentSolver
{
    /// <summary>
    /// Returns the clamped entry and exit t for the part of the segment inside rect; for example,
    /// (0,0) to (10,0) against X 4–6, Y −1–1 gives tEnter 0.4 and tExit 0.6.
    /// </summary>
    public static bool TryIntersect(
        double x0, double y0, double x1, double y1, WinTerrainRect rect,
        out double tEnter, out double tExit)
    {
        tEnter = 0; tExit = 0;
        if (!double.IsFinite(x0) || !double.IsFinite(y0) || !double.IsFinite(x1) || !double.IsFinite(y1)
            || !rect.IsValid)
            return false;

        var dx = x1 - x0;
        var dy = y1 - y0;
        // A move shorter than 1e-9 on both axes is treated as a point, which is either inside for
        // the whole move or not at all.
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
        {
            if (!rect.Contains(x0, y0)) return false;
            tEnter = 0; tExit = 1;
            return true;
        }

        double t0 = 0, t1 = 1;
        // With no horizontal motion the x slab cannot limit t, so the start point must already lie
        // within the x range.
        if (Math.Abs(dx) < 1e-9)
        {
            if (x0 < rect.MinX || x0 > rect.MaxX) return false;
        }
        else
        {
            var inv = 1.0 / dx;
            var tx0 = (rect.MinX - x0) * inv;
            var tx1 = (rect.MaxX - x0) * inv;
            // Moving left makes the MaxX crossing come first; swapping keeps tx0 as the entry.
            if (tx0 > tx1) { var tmp = tx1; tx1 = tx0; tx0 = tmp; }
            // Narrows [t0, t1] to the overlap of both slabs; an empty overlap means the segment
            // misses the rect.
            t0 = Math.Max(t0, tx0);
            t1 = Math.Min(t1, tx1);
            if (t0 > t1) return false;
        }

        if (Math.Abs(dy) < 1e-9)
        {
            if (y0 < rect.MinY || y0 > rect.MaxY) return false;
        }
        else
        {
            var inv = 1.0 / dy;
            var ty0 = (rect.MinY - y0) * inv;
            var ty1 = (rect.MaxY - y0) * inv;
            if (ty0 > ty1) { var tmp = ty1; ty1 = ty0; ty0 = tmp; }
            t0 = Math.Max(t0, ty0);
            t1 = Math.Min(t1, ty1);
            if (t0 > t1) return false;
        }

        if (t1 < 0 || t0 > 1) return false;
        tEnter = Math.Max(0, t0);
        tExit = Math.Min(1, t1);
        // Touches lasting no more than 1e-6 of the move, such as grazing a corner, count only when
        // the endpoint lies strictly inside the rect.
        if (tExit - tEnter <= 1e-6 &&
            !(x1 > rect.MinX && x1 < rect.MaxX && y1 > rect.MinY && y1 < rect.MaxY))
            return false;
        return true;
    }

    public static bool SegmentIntersectsRect(
        double x0, double y0, double x1, double y1, WinTerrainRect rect)
    {
        // An endpoint inside rect counts as a hit even where the clip test would reject a grazing
        // touch.
        if (rect.Contains(x0, y0) || rect.Contains(x1, y1)) return true;
        return TryIntersect(x0, y0, x1, y1, rect, out _, out _);
    }

    /// <summary>
    /// The result's boolean is true exactly when no cell contains the endpoint, and in that case
    /// the key is 0 and the kind is Arrow.
    /// </summary>
    public static WinTerrainSegmentResult Solve(
        double x0, double y0, double x1, double y1,
        ReadOnlySpan<WinTerrainCell> items,
        uint activeKey)
    {
        if (items.Length == 0)
            return new WinTerrainSegmentResult(
                Array.Empty<WinTerrainSegmentCrossing>(), 0, Protocol.MRCursorTerrainKind.Arrow, true);

        var hits = new List<(WinTerrainCell Cell, double TEnter, double TExit, double Area)>(
            Math.Min(items.Length, 16));
        // Smallest-area cell containing the endpoint; when areas are equal, the earlier cell wins.
        WinTerrainCell? endpointCell = null;
        WinTerrainRect? activeRect = null;

        for (var i = 0; i < items.Length; i++)
        {
            var cell = items[i];
            // activeKey marks the cell the pointer is already in; its rect is needed to recognise
            // enclosing cells below.
            if (activeKey != 0 && cell.KeyHash == activeKey)
                activeRect = cell.Rect;
            if (cell.Rect.Contains(x1, y1) &&
                (endpointCell == null || cell.Rect.Area < endpointCell.Value.Rect.Area))
                endpointCell = cell;
            if (TryIntersect(x0, y0, x1, y1, cell.Rect, out var te, out var tx))
                hits.Add((cell, te, tx, cell.Rect.Area));
        }

        // With no crossings, only the endpoint cell is reported.
        if (hits.Count == 0)
            return new WinTerrainSegmentResult(
                Array.Empty<WinTerrainSegmentCrossing>(),
                endpointCell?.KeyHash ?? 0,
                endpointCell?.Kind ?? Protocol.MRCursorTerrainKind.Arrow,
                endpointCell == null);

        // tEnter asc, area asc, key asc.
        hits.Sort((a, b) =>
        {
            // Entry times within 0.0001 count as equal, so the smaller cell comes first and the
            // key breaks any remaining tie for a repeatable order.
            if (Math.Abs(a.TEnter - b.TEnter) > 0.0001) return a.TEnter.CompareTo(b.TEnter);
            var areaCmp = a.Area.CompareTo(b.Area);
            return areaCmp != 0 ? areaCmp : a.Cell.KeyHash.CompareTo(b.Cell.KeyHash);
        });

        var crossings = new List<WinTerrainSegmentCrossing>(hits.Count);
        const double epsilon = 0.0001;
        // Starting from activeKey means that staying inside the current cell never produces a
        // crossing.
        uint lastKey = activeKey;
        var dx = x1 - x0;
        var dy = y1 - y0;

        for (var h = 0; h < hits.Count; h++)
        {
            var hit = hits[h];
            // A hit on the last reported key is not reported again, but its rect becomes the
            // reference for the checks below.
            if (hit.Cell.KeyHash == lastKey)
            {
                activeRect = hit.Cell.Rect;
                continue;
            }
            // A larger cell entered at the start that holds both the start point and the centre of
            // the active cell is treated as its container and skipped.
            if (lastKey != 0 && hit.TEnter <= 1e-6 && activeRect != null &&
                hit.Cell.Rect.Contains(x0, y0) &&
                hit.Cell.Rect.Area > activeRect.Value.Area &&
                hit.Cell.Rect.Contains(activeRect.Value.MinX + activeRect.Value.Width * 0.5,
                    activeRect.Value.MinY + activeRect.Value.Height * 0.5))
            {
                continue;
            }
            if (crossings.Count > 0)
            {
                var prev = crossings[^1];
                // A same-kind cell entered within epsilon of the previous crossing, containing
                // that crossing point and larger than the active rect, is taken as an enclosing
                // duplicate.
                if (prev.Kind == hit.Cell.Kind &&
                    Math.Abs(hit.TEnter - prev.TEnter) <= epsilon &&
                    hit.Cell.Rect.Contains(prev.CrossX, prev.CrossY) &&
                    hit.Cell.Rect.Area > (activeRect?.Area ?? 0))
                {
                    continue;
                }
            }
            // The crossing point is the segment evaluated at tEnter; for example, t 0.4 on
            // (0,0)–(10,0) gives (4,0).
            crossings.Add(new WinTerrainSegmentCrossing(
                hit.Cell.KeyHash, hit.Cell.Kind, hit.TEnter, hit.TExit,
                x0 + dx * hit.TEnter, y0 + dy * hit.TEnter));
            lastKey = hit.Cell.KeyHash;
            activeRect = hit.Cell.Rect;
        }

        return new WinTerrainSegmentResult(
            crossings.ToArray(),
            endpointCell?.KeyHash ?? 0,
            endpointCell?.Kind ?? Protocol.MRCursorTerrainKind.Arrow,
            endpointCell == null);
    }
}
