namespace GShared.Networking;

/// <summary>Every asset category the transfer model knows, mapped onto the existing asset* packets.</summary>
public enum AssetCategory : byte
{
    /// <summary>Generic asset file.</summary>
    File = 0,
    /// <summary>Animation (.gani / .gan).</summary>
    Gan = 1,
    /// <summary>Image (.png).</summary>
    Image = 2,
    /// <summary>Player head (.png).</summary>
    Head = 3,
    /// <summary>Player body (.png).</summary>
    Body = 4,
    /// <summary>Sound file (.mp3, .ogg, .wav).</summary>
    Sound = 5,
    /// <summary>Level (.nw, .gbm).</summary>
    Level = 6
}
