/*
 * Control codes for reader operations such as power, transmit, eject and attribute access; each
 * value is 3211264 (0x310000) plus a multiple of four, so Power is 3211268.
 */
namespace Workbench.Core.PCSC
{
    public enum SCardControlCodes
    {
        Absent = 3211308,
        Confiscate = 3211280,
        Eject = 3211288,
        GetAttribute = 3211272,
        GetLastError = 3211324,
        GetPerfCntr = 3211328,
        Power = 3211268,
        Present = 3211304,
        Protocol = 3211312,
        Read = 3211296,
        SetAttribute = 3211276,
        State = 3211320,
        Swallow = 3211292,
        Transmit = 3211284,
        Write = 3211300
    }
}
