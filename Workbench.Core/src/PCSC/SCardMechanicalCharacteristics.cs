using System;


namespace Workbench.Core.PCSC
{
    /// <summary>
    /// Contains bit masks that define mechanical characteristics of the specified
    /// reader or readers in Microsoft Windows. Retrieved via a StatusEx call
    /// </summary>
    [Flags]
    public enum SCardMechanicalCharacteristics
    {
        /// <summary>
        /// Marked Flags, so a reader can report several at once. None is 0, so HasFlag(None) is
        /// always true.
        /// </summary>
        Captures = 0x00000004,
        Ejects = 0x00000002,
        None = 0x00000000,
        Swallows = 0x00000001
    }
}
