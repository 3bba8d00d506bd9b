namespace Workbench.Core.PCSC
{
    /// <summary>
    /// Connection modes for passed in ReaderName. Think of it as a specific share definition
    /// for file access
    /// </summary>
    public enum SCardAccessMode : int
    {
        /// <summary>
        /// No member is 0, so an unset value matches none of the modes.
        /// </summary>
        Direct = 0x00000003,
        Exclusive = 0x00000001,
        Shared = 0x00000002
    }
}
