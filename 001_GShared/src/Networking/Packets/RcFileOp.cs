namespace GShared.Networking.Packets;

/// <summary>Which remote-control operation a request carries.</summary>
public enum RcFileOp : byte
{
    /// <summary>
    /// Values are fixed on the wire; append new operations after the last one.
    /// </summary>
    List = 0,
    Get = 1,
    Put = 2,
    Delete = 3,
    Rename = 4,
    
    /// <summary>The server-options group.</summary>
    Options = 5,
    
    Reload = 6,
    
    /// <summary>The scripting-folder permission mask.</summary>
    FolderConfig = 7,

    /// <summary>The RC account rights group.</summary>
    Rights = 8,

    Sql = 9,

    Collections = 10,
}

/// <summary>Which scripts a reload covers.</summary>
public enum RcScriptReloadKind : byte
{
    /// <summary>
    /// Classes was appended as 3 instead of being inserted before All, so existing values keep
    /// their meaning.
    /// </summary>
    ServerScripts = 0,
    Weapons = 1,
    All = 2,

    Classes = 3,
}
