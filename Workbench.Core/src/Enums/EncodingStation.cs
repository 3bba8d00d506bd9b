/*
 * Encoding stations a card can go to, with explicit codes not in declaration order.
 */
namespace Workbench.Core.Enums
{
    public enum EncodingStation
    {
        Mifare = 5,
        SmartCard = 2,
        Proximity = 3,
        Reject = 1,
        Magnetic = 6,
        IClass = 4,
        Eject = 0
    };
}
