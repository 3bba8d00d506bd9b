using HidGlobal.Smartcard.CardEdge;  // Added to support the card services
using HidGlobal.Smartcard.Readers;   // Added to support the reader services


namespace Workbench.Core.PCSC
{
    /// <summary>
    /// Values are explicit and listed out of order. InvalidAPDU is 0 and therefore the default.
    /// </summary>
    public enum SCLibExceptionCode
    {
        CardCommunicationError = 2,
        CardWithdrawn = 1,
        DriverError = 3,
        DriverException = 4,
        DriverIncompatible = 5,
        InvalidAPDU = 0,
    }
}
