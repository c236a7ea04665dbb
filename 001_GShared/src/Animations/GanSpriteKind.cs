namespace GShared.Animations;

/// <summary>Which data source a GAN sprite draws from.</summary>
public enum GanSpriteKind : byte
{
    /// <summary>Ordinary sprite from the named source file.</summary>
    File,
    /// <summary>The player's head image.</summary>
    Head,
    /// <summary>The player's body image.</summary>
    Body,
    /// <summary>The player's sword image.</summary>
    Sword,
    /// <summary>The player's shield image (Param = shape).</summary>
    Shield,
    /// <summary>An attribute image.</summary>
    Attr,
    /// <summary>A source chosen by parameter (Param = shape).</summary>
    Param
}
