namespace GShared.Levels;

public sealed class LevelData
{
    public const ushort EmptyTile = 0xffff;
    public const byte DefaultCollisionType = 1;
    public const byte BlockingType = 22;
    public const int MaxTileCount = 1024 * 1024;
    public ushort Width;
    public ushort Height;
    public string TilesetHint = "";
    public ushort TilesetWidthTiles;
    public ushort TilesetHeightTiles;
    public List<ushort[]> Layers = [];

    // Per-tile collision type, width*height, row-major. 1 is default (walkable by walkers),
    // 22 is fully blocked. Empty array means walkable everywhere.
    public byte[] Collision = [];

    public List<NpcData> Npcs = [];
    public List<LevelLink> Links = [];

    /// <summary>
    /// Row-major: tile (x, y) is at y*Width + x; coordinates are not range-checked here.
    /// </summary>
    public ushort GetTile(int layer, int x, int y) => Layers[layer][y * Width + x];
    public void SetTile(int layer, int x, int y, ushort id) => Layers[layer][y * Width + x] = id;

    /// <summary>
    /// An empty map reads as DefaultCollisionType everywhere; SetCollision on an empty map throws.
    /// </summary>
    public byte GetCollision(int x, int y) => Collision.Length != 0 ? Collision[y * Width + x] : DefaultCollisionType;
    public void SetCollision(int x, int y, byte type) => Collision[y * Width + x] = type;

    // Tolerance for stopping exactly on a tile boundary: positions come from float
    // arithmetic, so a bound can land an ulp on either side of the edge it is flush with.
    public const float CollisionEpsilon = 0.001f;

    // True when an axis-aligned level-local rect [x, x+w) x [y, y+h) touches any block
    // tile or pokes off the map. Touch-based and margin-tolerant, not strict overlap,
    // so a walker can stand flush against a wall. Non-finite bounds are rejected
    // outright, as they would otherwise slip past every bounds check.
    public bool RectBlocked(float x, float y, float w, float h)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(w) || !float.IsFinite(h))
            return true;

        // Adding the margin to the low edge lets a rect starting just short of a boundary (e.g.
        // 2.9995) count from the next tile.
        int minX = (int)MathF.Floor(x + CollisionEpsilon);
        int minY = (int)MathF.Floor(y + CollisionEpsilon);
        // Max guards rects narrower than twice the margin, whose far edge would otherwise fall
        // before the near one.
        int maxX = Math.Max(minX, (int)MathF.Floor(x + w - CollisionEpsilon));
        int maxY = Math.Max(minY, (int)MathF.Floor(y + h - CollisionEpsilon));

        // Anything off the map counts as blocked, so walkers cannot leave the level through an
        // edge.
        if (minX < 0 || minY < 0 || maxX >= Width || maxY >= Height)
            return true;

        if (Collision.Length == 0) // no collision data means walkable by everything
            return false;

        for (int ty = minY; ty <= maxY; ty++)
            for (int tx = minX; tx <= maxX; tx++)
                if (Collision[ty * Width + tx] == BlockingType)
                    return true;

        return false;
    }

    // Collision type of the tile containing level-local (x, y), or -1 off the map.
    public int TileType(float x, float y)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y))
            return -1;

        // Floor rather than a cast, so -0.5 maps to tile -1 and is rejected instead of becoming
        // tile 0.
        int tx = (int)MathF.Floor(x);
        int ty = (int)MathF.Floor(y);
        if (tx < 0 || tx >= Width || ty < 0 || ty >= Height)
            return -1;

        return GetCollision(tx, ty);
    }
}

public sealed class NpcData
{
    public string Image = "";
    public string ClientScript = "";
    public string ServerScript = "";
    public float X;
    public float Y;
}

public sealed class LevelLink
{
    /// <summary>Rect in tile coordinates on the source level.</summary>
    public ushort X;

    public ushort Y;
    public ushort W;
    public ushort H;
    public string DestLevel = "";

    /// <summary>Destination position, in destination-level coordinates.</summary>
    public float DestX;

    public float DestY;

    /// <summary>Keep the player's X coordinate on arrival.</summary>
    public bool KeepX;

    /// <summary>Keep the player's Y coordinate on arrival.</summary>
    public bool KeepY;

    /// <summary>True when the point lies within the rect.</summary>
    public bool Contains(float x, float y) => x >= X && x < X + W && y >= Y && y < Y + H;
}
