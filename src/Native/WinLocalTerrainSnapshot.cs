/*
 * Holds one captured region of another window, with its rectangles in doubles, its classified
 * cells keyed by hash and kind, and the window frame the region was cut from. It answers whether a
 * point lies in the region, which cell under a point is the smallest, and whether a point sits
 * near a region edge that lies inside the frame. The last two record structs hold segment crossing
 * and end-state results.
 */
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

internal readonly record struct WinTerrainRect(double X, double Y, double Width, double Height)
{
    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double Area => Math.Max(0, Width) * Math.Max(0, Height);
    /// <summary>
    /// Valid means finite values and strictly positive size, while Area clamps negative sizes to
    /// zero.
    /// </summary>
    public bool IsValid => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Width) && double.IsFinite(Height) && Width > 0 && Height > 0;

    /// <summary>
    /// All four edges are inclusive, so a point on a shared border hits both rectangles.
    /// </summary>
    public bool Contains(double px, double py) => px >= X && px <= X + Width && py >= Y && py <= Y + Height;

    public WinTerrainRect Expanded(double margin) => new(X - margin, Y - margin, Width + margin * 2, Height + margin * 2);

    /// <summary>
    /// The comparisons are strict, so rectangles that only touch do not intersect.
    /// </summary>
    public bool Intersects(WinTerrainRect other) => MinX < other.MaxX && MaxX > other.MinX && MinY < other.MaxY && MaxY > other.MinY;

    public WinTerrainRect? Clipped(WinTerrainRect clip)
    {
        double left = Math.Max(MinX, clip.MinX);
        double top = Math.Max(MinY, clip.MinY);
        double right = Math.Min(MaxX, clip.MaxX);
        double bottom = Math.Min(MaxY, clip.MaxY);
        double width = right - left;
        double height = bottom - top;
        // The negated tests also reject NaN. For example, clipping (0,0,10,10) against (10,0,5,5)
        // gives a width of 0 and returns null.
        if (!(width > 0) || !(height > 0))
        {
            return null;
        }

        return new WinTerrainRect(left, top, width, height);
    }
}

internal readonly record struct WinTerrainCell(uint KeyHash, MRCursorTerrainKind Kind, WinTerrainRect Rect);

internal sealed record WinLocalTerrainSnapshot(
    uint Epoch,
    uint Pid,
    nint RootHwnd,
    WinTerrainRect WindowFrame,
    WinTerrainRect Region,
    long CapturedMs,
    double EffectiveScale,
    WinTerrainCell[] Items)
{
    public bool ContainsPoint(int px, int py, double margin = 0)
    {
        // A positive margin widens the region on every side.
        var rect = margin == 0 ? Region : Region.Expanded(margin);
        return rect.Contains(px, py);
    }

    public bool IsNearUnclippedEdge(double px, double py, double margin)
    {
        // A point outside the region counts as near an edge.
        if (!Region.Contains(px, py))
        {
            return true;
        }

        // An edge only counts if it lies more than 2.5 inside the frame. For example, with the
        // frame at MinX 0, the region at MinX 100, a margin of 8 and px 105, 5 < 8 gives true.
        if (Region.MinX > WindowFrame.MinX + 2.5 && (px - Region.MinX) < margin) return true;
        if (Region.MaxX < WindowFrame.MaxX - 2.5 && (Region.MaxX - px) < margin) return true;
        if (Region.MinY > WindowFrame.MinY + 2.5 && (py - Region.MinY) < margin) return true;
        if (Region.MaxY < WindowFrame.MaxY - 2.5 && (Region.MaxY - py) < margin) return true;
        return false;
    }

    public WinTerrainCell? SmallestContainingCell(double px, double py)
    {
        WinTerrainCell? result = null;
        for (int i = 0; i < Items.Length; i++)
        {
            if (!Items[i].Rect.Contains(px, py))
            {
                continue;
            }

            // The strict less-than keeps the earliest cell when two cells have equal area.
            if (result is not null && !(Items[i].Rect.Area < result.Value.Rect.Area))
            {
                continue;
            }

            result = Items[i];
        }

        return result;
    }
}

internal readonly record struct WinTerrainSegmentCrossing(
    uint KeyHash,
    MRCursorTerrainKind Kind,
    double TEnter,
    double TExit,
    double CrossX,
    double CrossY);

internal readonly record struct WinTerrainSegmentResult(
    WinTerrainSegmentCrossing[] Crossings,
    uint EndElementKey,
    MRCursorTerrainKind EndKind,
    bool EndedInBlank);
