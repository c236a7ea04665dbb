namespace GShared;

/// <summary>
/// Per scripting-folder access bits. Bytes on the wire (rc_folder_config_data / rc_folder_config_set); shared by
/// the server and RC so both sides agree on the layout.
/// </summary>
[Flags]
public enum FolderAccess : byte
{
    /// <summary>
    /// Sent as a byte, so at most eight access bits fit.
    /// </summary>
    None = 0,
    Read = 1 << 0,
    Write = 1 << 1,
    ReadWrite = Read | Write,
}
