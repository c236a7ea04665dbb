using System;

namespace GShared.Levels;

/// Geometry OVER a gmap's member grid: resolve each cell to its segment and test its <c>LevelData.RectBlocked</c> at
/// the right local offset, so a rect that reaches past a segment's edge into a neighbour is tested against the real
/// neighbouring walls. The foreign segments evaluate <b>directly</b>, so there is no cross-segment state to keep coherent.
/// Shared by both sides' feet walks; the class stays domain-neutral (global admission rects).
public static class GmapCollision
{
    /// True when the global rect is not free space: non-finite coords, outside the member grid, on a cell with no
    /// resident segment (a hole or non-resident member — never collapses to free space), or blocked by any covered
    /// segment at its local offset. <paramref name="memberAt"/> takes the gmap's member GRID indexes (not world
    /// coordinates) and returns the resident segment or null; the callback owns the identity since the two sides key
    /// differently. Deliberately EDGE-EXCLUSIVE: a rect whose edge lies exactly on a segment seam blocks nothing on the
    /// neighbour across it.
    public static bool RectBlocked(float x, float y, float w, float h,
        int segWidth, int segHeight, int gridWidth, int gridHeight, Func<int, int, LevelData?> memberAt)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(w) || !float.IsFinite(h)) return true;
        // The CollisionEpsilon inset keeps an edge lying exactly on a seam out of the neighbouring
        // cell: x 64 with segWidth 64 starts at column 1, and a right edge at 64 stays in column 0.
        int c0 = (int)MathF.Floor((x + LevelData.CollisionEpsilon) / segWidth), r0 = (int)MathF.Floor((y + LevelData.CollisionEpsilon) / segHeight);
        // Max against the start cell keeps a zero or negative size from producing an empty range
        // that would skip every test.
        int c1 = Math.Max(c0, (int)MathF.Floor((x + w - LevelData.CollisionEpsilon) / segWidth)), r1 = Math.Max(r0, (int)MathF.Floor((y + h - LevelData.CollisionEpsilon) / segHeight));
        // Any part of the rect off the grid counts as blocked, not free.
        if (c0 < 0 || r0 < 0 || c1 >= gridWidth || r1 >= gridHeight) return true;
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
            {
                var lvl = memberAt(c, r);
                if (lvl == null) return true; // a hole / non-resident member: unknown is blocked, never silent free space
                float offX = c * segWidth, offY = r * segHeight;
                // The rect is clipped to this cell so each segment tests only the part that falls
                // on it, in its own local coordinates.
                float cx0 = Math.Max(x, offX), cy0 = Math.Max(y, offY);
                float iw = Math.Min(x + w, offX + segWidth) - cx0, ih = Math.Min(y + h, offY + segHeight) - cy0;
                if (lvl.RectBlocked(cx0 - offX, cy0 - offY, iw, ih)) return true;
            }
        return false;
    }
}
