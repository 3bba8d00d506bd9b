using System;


namespace Workbench.Core.PCSC
{
    /// <summary>
    /// Enum definition used by the GetStatusChange method
    /// Indicates the type of authentication devices present on the card.
    /// </summary>
    [Flags]
    public enum SCardAuthDevices
    {
        /// <summary>
        /// Marked Flags with one bit per device. NoDevices is 0, so HasFlag(NoDevices) is always
        /// true.
        /// </summary>
        Display = 0x00000080,
        EncryptedInput = 0x00008000,
        Fingerprint = 0x00000008,
        Image = 0x00000020,
        Keyboard = 0x00000004,
        NoDevices = 0x00000000,
        Numeric = 0x00000002,
        ReservedFU = 0x00000001,
        Retinal = 0x00000010,
        Voice = 0x00000040
    }
}
