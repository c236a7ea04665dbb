namespace GShared.Npcs;

/// <summary>Bit flags on a queued step.</summary>
[Flags]
public enum NpcMoveOptions : byte
{
    /// <summary>
    /// Options combine, so several bits can be set on one step.
    /// </summary>
    None = 0,

    Cache = 1 << 0,

    /// <summary>Joins the current queue instead of replacing it.</summary>
    Append = 1 << 1,

    /// <summary>Checks the step against blocking so an NPC cannot walk through a wall.</summary>
    BlockCheck = 1 << 2,

    /// <summary>Raises a movement-finished event after this step.</summary>
    FinishedEvent = 1 << 3,

    /// <summary>Sets the NPC direction to face this step's direction of travel.</summary>
    ApplyDir = 1 << 4,
}

/// <summary>Movement started / finished / blocked events.</summary>
public enum NpcMoveEventKind : byte
{
    Started,

    Finished,

    Blocked,
}
