namespace Workbench.Core.PCSC
{
    /// <summary>
    /// Indicates the current state of the specified reader in Microsoft Windows.
    /// Returned by GetStatusChange
    /// </summary>
    public enum SCardReaderState
    {
        /// <summary>
        /// Not flags: a reader holds one of these values at a time, so compare by equality. Unknown
        /// is 0 and the default.
        /// </summary>
        Absent = 0x00000001,
        Negotiable = 0x00000005,
        Powered = 0x00000004,
        Present = 0x00000002,
        Specific = 0x00000006,
        Swallowed = 0x00000003,
        Unknown = 0x00000000

    }


}
