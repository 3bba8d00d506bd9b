/*
 * Kinds of LCD panel a device may have, with None as zero.
 */
namespace Workbench.Core.Enums
{
    public enum LCDType
    {
        None = 0,
        TwoLine = 1,
        FourLine = 2,
        Graphic = 3
    }
}
