/*
 * Result codes of a smart card call, typed uint because 0x8010002E exceeds the int range.
 */
namespace Workbench.Core.PCSC
{
    public enum SCardReturnValues : uint
    {
        SCARD_S_SUCCESS = 0x00000000,
        SCARD_E_NO_READERS_AVAILABLE = 0x8010002E
    }
}
