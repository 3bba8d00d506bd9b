using System;


namespace Workbench.Core.PCSC
{
    /// <summary>
    /// Action taken on the reset, eject, or confiscate operation includes the leaving
    /// the smart card in the reader, powering down the smart card, or ejecting the smart
    /// card from the reader.
    /// </summary>
    public enum SCardDisposition
    {
        /// <summary>
        /// LeaveCard is 0 and therefore the default. Values are explicit and do not follow
        /// declaration order.
        /// </summary>
        Confiscate = 0x00000004,
        EjectCard = 0x00000003,
        LeaveCard = 0x00000000,
        ResetCard = 0x00000001,
        UnpowerCard = 0x00000002
    }
}
