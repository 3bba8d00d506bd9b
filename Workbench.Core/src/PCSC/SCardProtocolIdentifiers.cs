using System;


namespace Workbench.Core.PCSC
{
    /// <summary>
    /// Conveys the supported and defined protocols for the specified reader in Microsoft Windows.
    /// </summary>
    [Flags]
    public enum SCardProtocolIdentifiers
    {
        /// <summary>
        /// 0x80000000 is outside int range, hence unchecked. Optimal and Undefined are both 0 and
        /// cannot be told apart, and HasFlag on either is always true.
        /// </summary>
        Default = unchecked((int)0x80000000),
        Optimal = 0x00000000,
        Raw = 0x00010000,
        T0 = 0x00000001,
        T1 = 0x00000002,
        Undefined = 0x00000000
    }
}
