/*
 * Finds the top-level window at a screen point and collects its visible, classified native child
 * controls as terrain cells. TryInspectRootWindow runs first: it rejects the caller's own process
 * and hidden, minimised or tiny windows, and gathers the frames of windows above it in Z order.
 * ScanNativeChildControls then enumerates child windows, clips them to the region, drops those
 * that IsOccluded reports covered, and folds each control key with FoldKey64. TrimClosest cuts the
 * result to the codec's item limit, keeping the controls nearest a point.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace HiddenPadWin.Native;

/// <summary>Root-HWND + 原生子控件分类的 Terrainfeld（Swift BrowserTerrainService 1:1）。</summary>
internal static class WinTerrainFieldScanner
{
    /// <summary>
    /// GetAncestor flag for the root window.
    /// </summary>
    private const uint GA_ROOT = 2;
    /// <summary>
    /// GetWindow flag for the window above in Z order.
    /// </summary>
    private const uint GW_HWNDPREV = 3;

    public static bool TryInspectRootWindow(
        Win32Native.POINT pt,
        int selfPid,
        out nint rootHwnd,
        out uint rootPid,
        out WinTerrainRect winFrame,
        out List<WinTerrainRect> occluders)
    {
        rootHwnd = nint.Zero;
        rootPid = 0;
        winFrame = default;
        occluders = new List<WinTerrainRect>();

        var w = Win32Native.WindowFromPoint(pt);
        if (w == nint.Zero) return false;
        // Falls back to the hit window itself when no root ancestor is returned.
        var root = Win32Native.GetAncestor(w, GA_ROOT);
        if (root == nint.Zero) root = w;
        Win32Native.GetWindowThreadProcessId(root, out var pid);
        // A zero pid and the caller's own process are both rejected, so the scanner never inspects
        // its own windows.
        if (pid == 0 || pid == (uint)selfPid) return false;
        if (!Win32Native.IsWindowVisible(root) || Win32Native.IsIconic(root)) return false;
        if (!Win32Native.GetWindowRect(root, out var wr) || wr.Width < 12 || wr.Height < 12) return false;

        rootHwnd = root;
        rootPid = pid;
        winFrame = new WinTerrainRect(wr.Left, wr.Top, wr.Width, wr.Height);

        // Z 上方可见窗口（排除 WS_EX_TRANSPARENT）。
        var above = Win32Native.GetWindow(root, GW_HWNDPREV);
        // At most 48 windows above the root are examined.
        var occSteps = 0;
        while (above != nint.Zero && occSteps++ < 48)
        {
            if (Win32Native.IsWindowVisible(above) && !Win32Native.IsIconic(above))
            {
                // Click-through windows, and windows under 8 px on a side, are not counted as
                // covering anything.
                if ((Win32Native.GetWindowLong(above, GWL_EXSTYLE) & WS_EX_TRANSPARENT) == 0
                    && Win32Native.GetWindowRect(above, out var or0) && or0.Width >= 8 && or0.Height >= 8)
                {
                    var frame = new WinTerrainRect(or0.Left, or0.Top, or0.Width, or0.Height);
                    if (frame.Intersects(winFrame))
                        occluders.Add(frame);
                }
            }
            above = Win32Native.GetWindow(above, GW_HWNDPREV);
        }
        return true;
    }

    /// <summary>
    /// Only the centre point is tested, so a control that is half covered but has a free centre
    /// counts as visible.
    /// </summary>
    public static bool IsOccluded(WinTerrainRect rect, List<WinTerrainRect> occluders)
    {
        if (occluders.Count == 0) return false;
        var px = rect.MinX + rect.Width * 0.5;
        var py = rect.MinY + rect.Height * 0.5;
        for (var i = 0; i < occluders.Count; i++)
            if (occluders[i].Contains(px, py)) return true;
        return false;
    }

    /// <summary>
    /// Extended-style index and click-through bit, used by TryInspectRootWindow.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;

    public static List<WinTerrainCell> ScanNativeChildControls(
        nint rootHwnd,
        uint rootPid,
        WinTerrainRect region,
        List<WinTerrainRect> occluders,
        double effectiveScale)
    {
        var cells = new List<WinTerrainCell>(32);
        var seen = new HashSet<uint>();
        // Size limits grow with the display scale clamped to 1–4; at 1.5, a control may be up to
        // 1800 × 480 before it is skipped.
        var scale = Math.Clamp(double.IsFinite(effectiveScale) ? effectiveScale : 1.0, 1.0, 4.0);
        var maxW = 1200.0 * scale;
        var maxH = 320.0 * scale;
        var sb = new StringBuilder(96);
        var visited = 0;

        Win32Native.EnumChildWindows(rootHwnd, (hwnd, _) =>
        {
            // Returning false ends EnumChildWindows early, after 260 visited windows or 72 cells,
            // which is more than the 48 the codec sends.
            if (++visited > 260 || cells.Count >= 72) return false;
            if (!Win32Native.IsWindowVisible(hwnd) || !Win32Native.IsWindowEnabled(hwnd)) return true;
            if (!Win32Native.GetWindowRect(hwnd, out var wr)) return true;
            if (wr.Width < 6 || wr.Height < 6 || wr.Width > maxW || wr.Height > maxH) return true;
            var rect = new WinTerrainRect(wr.Left, wr.Top, wr.Width, wr.Height);
            var clipped = rect.Clipped(region);
            // Size is checked again after clipping to region, so controls lying mostly outside it
            // drop out.
            if (clipped == null || clipped.Value.Width < 6 || clipped.Value.Height < 6) return true;
            if (IsOccluded(clipped.Value, occluders)) return true;

            sb.Clear();
            // The class name is read into a 96-character buffer, and a failed read skips the
            // window.
            if (Win32Native.GetClassNameW(hwnd, sb, sb.Capacity) <= 0) return true;
            var style = Win32Native.GetWindowLong(hwnd, Win32Native.GWL_STYLE);
            var kind = WinInputEngine.ClassifyNativeControlClass(sb.ToString(), style, true, true);
            // Cells of kind 0 are left out, since the codec would drop them anyway.
            if ((byte)kind == 0) return true;

            var key = WinTerrainPatchCodec.FoldKey64(WinInputEngine.ComputeNativeControlKey(rootPid, hwnd));
            // When folded keys collide, the first control found is kept.
            if (key == 0 || !seen.Add(key)) return true;
            cells.Add(new WinTerrainCell(key, kind, clipped.Value));
            return true;
        }, nint.Zero);
        return cells;
    }

    /// <summary>
    /// When the list holds more than 48 cells, sorts the caller's list in place by distance and
    /// returns the 48 nearest; List.Sort is unstable, so equal distances may come out in any order.
    /// </summary>
    public static WinTerrainCell[] TrimClosest(List<WinTerrainCell> cells, double px, double py)
    {
        if (cells.Count <= WinTerrainPatchCodec.MaxItems) return cells.ToArray();
        cells.Sort((a, b) => DistSq(px, py, a.Rect).CompareTo(DistSq(px, py, b.Rect)));
        var arr = new WinTerrainCell[WinTerrainPatchCodec.MaxItems];
        cells.CopyTo(0, arr, 0, WinTerrainPatchCodec.MaxItems);
        return arr;
    }

    private static double DistSq(double px, double py, WinTerrainRect r)
    {
        // Clamping the point into the rect gives the nearest rect point, so the distance is 0
        // inside; point (0,0) against a rect spanning X 3–5, Y 4–6 gives 3² + 4² = 25.
        var cx = Math.Clamp(px, r.MinX, r.MaxX);
        var cy = Math.Clamp(py, r.MinY, r.MaxY);
        var dx = px - cx;
        var dy = py - cy;
        return dx * dx + dy * dy;
    }
}
