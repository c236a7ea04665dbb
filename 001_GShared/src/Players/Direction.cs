namespace GShared.Players;

/// <summary>Facing direction values.</summary>
public enum Direction : byte
{
    /// <summary>
    /// These values match the GanFrame.Directions index order.
    /// </summary>
    Up = 0,
    Left = 1,
    Down = 2,
    Right = 3,
}
