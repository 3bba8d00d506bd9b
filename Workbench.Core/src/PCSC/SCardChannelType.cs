namespace Workbench.Core.PCSC
{
    /// <summary>
    /// Channel type of the specified reader in Microsoft Windows
    /// </summary>
    public enum SCardChannelType
    {
        /// <summary>
        /// Not flags. Vendor, 0xF0, covers the bits of IDE, USB and PCMCIA, so compare by equality
        /// rather than by bit mask.
        /// </summary>
        IDE = 0x00000010,
        Keyboard = 0x00000004,
        Parallel = 0x00000002,
        PCMCIA = 0x00000040, // used by smartcard readers that plug into a PCMCIA slot.
        SCSI = 0x00000008,
        Serial = 0x00000001,
        Unknown = 0x00000000,
        USB = 0x00000020,
        Vendor = 0x000000F0
    }
}
