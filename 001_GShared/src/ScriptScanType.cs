namespace GShared;

/// <summary>Which script folder set a scan covers.</summary>
public enum ScriptScanType
{
    /// <summary>
    /// Explicit values hold the wire meaning; keep them when adding members.
    /// </summary>
    Weapons = 0,
    Classes = 1,
    Lib = 2,
    Scripts = 3,
    All = 4,
}
