namespace GShared.Animations;

/// <summary>
/// The in-memory form of a parsed GAN animation: the sprite source table, the per-frame sprite placements, and
/// the header settings. Serialized by <see cref="GanCodec"/> for the wire.
/// </summary>
public sealed class GanData
{
    public bool Loop;
    public bool Continuous;
    /// <summary>One shared direction set rendered for every facing: frame dirs drop to a single entry.</summary>
    public bool SingleDirection;
    /// <summary>
    /// Four facings (up, left, down, right) unless SingleDirection; the codec relies on this for
    /// the per-frame list count.
    /// </summary>
    public int DirectionCount => SingleDirection ? 1 : 4;
    /// <summary>setbackto animation.</summary>
    public string SetBackTo = "";
    /// <summary>defaulthead / defaultbody names.</summary>
    public string DefaultHead = "";
    public string DefaultBody = "";
    /// <summary>Raw script text of the animation; empty keeps the defaults.</summary>
    public string Script = "";
    /// <summary>Ordered sprite sources the frames index by position.</summary>
    public List<GanSprite> Sprites = [];
    public List<GanFrame> Frames = [];
}

/// <summary>One sprite source the animation can draw, referenced by its index in <see cref="GanData.Sprites"/>.</summary>
public sealed class GanSprite
{
    public GanSpriteKind Kind;
    /// <summary>Kind-specific parameter (shape or index).</summary>
    public byte Param;
    public ushort X, Y, Width, Height;
    /// <summary>Source filename as written, e.g. default.png; empty for non-file kinds.</summary>
    public string Source = "";
    /// <summary>Free-text description of the sprite.</summary>
    public string Description = "";
}

/// <summary>One sprite drawn during a frame, with optional rotation, scale, tint and alpha.</summary>
public sealed class GanPlacement
{
    public int SpriteIndex;
    public short X, Y;
    /// <summary>Degrees.</summary>
    public float RotationDeg;
    public float ScaleX = 1, ScaleY = 1;
    public byte R = 255, G = 255, B = 255, A = 255;

    /// <summary>
    /// Values equal to the defaults count as absent and are not encoded, so a decode-encode round
    /// trip drops them.
    /// </summary>
    public bool HasRotation => RotationDeg != 0;
    public bool HasScale => ScaleX != 1 || ScaleY != 1;
    public bool HasTint => R != 255 || G != 255 || B != 255;
    public bool HasAlpha => A != 255;
}

/// <summary>A sound a frame plays, at offset dx/dy.</summary>
public sealed class GanSound
{
    public string File = "";
    public float Dx, Dy;
}

/// <summary>One playback frame: duration, sounds, and one placement list per direction.</summary>
public sealed class GanFrame
{
    /// <summary>
    /// Defaults to 50; the codec refuses a zero duration in both directions.
    /// </summary>
    public ushort DurationMs = 50;
    /// <summary>
    /// Each slot gets its own list so directions never share placements.
    /// </summary>
    public static List<GanPlacement>[] CreateDirections(int count)
    {
        var directions = new List<GanPlacement>[count];
        for (var i = 0; i < count; i++)
            directions[i] = [];
        return directions;
    }

    public List<GanSound> Sounds = [];
    /// <summary>One placement list per direction: 0 up, 1 left, 2 down, 3 right.</summary>
    public List<GanPlacement>[] Directions = CreateDirections(4);
}
