/*
 * Holds interop definitions for printing: an enum of magnetic track format bits, a sequentially
 * laid out Unicode struct of form information for native calls, and a plain struct of color
 * settings.
 */
using System;
using System.Runtime.InteropServices;

namespace Workbench.Core.Printers
{
    /// <summary>
    /// Values sit in separate hex bands and combine by bitwise OR: density in the low three bits,
    /// LRC in 0x700, bits per character in 0x70000, parity in 0x700000 and offset in 0x7000000.
    /// Each ALL value is the OR of its band, for example 1 | 2 | 4 = 7.
    /// </summary>
    public enum MAGTRACK_FORMAT : uint
    {
        /// <summary>
        /// Valid Tracks (BPI):
        /// </summary>
        MAGTRACK_75BPI = 0x00000001,
        MAGTRACK_128BPI = 0x00000002,
        MAGTRACK_210BPI = 0x00000004,
        MAGTRACK_ALL_BPI = 0x00000007,
        /// <summary>
        /// Longitude Redundancy Check
        /// </summary>
        MAGTRACK_LRC_NONE = 0x00000100,
        MAGTRACK_LRC_EVEN = 0x00000200,
        MAGTRACK_LRC_ODD = 0x00000400,
        MAGTRACK_LRC_ALL = 0x00000700,
        /// <summary>
        /// Bits per Character.
        /// </summary>
        MAGTRACK_5BITS = 0x00010000,
        MAGTRACK_7BITS = 0x00020000,
        MAGTRACK_8BITS = 0x00040000,
        MAGTRACK_ALL_BITS = 0x00070000,
        /// <summary>
        /// Parity 
        /// </summary>
        MAGTRACK_PARITY_NONE = 0x00100000,
        MAGTRACK_PARITY_EVEN = 0x00200000,
        MAGTRACK_PARITY_ODD = 0x00400000,
        MAGTRACK_PARITY_ALL = 0x00700000,
        /// <summary>
        /// AKA Offset, This is one of the offsets tried, to decode a card that was encoded with this tool   
        /// </summary>
        MAGTRACK_OFFSET_NULL = 0x01000000,
        MAGTRACK_OFFSET_SPACE = 0x02000000,
        MAGTRACK_OFFSET_ZERO = 0x04000000,
        MAGTRACK_OFFSET_ALL = 0x07000000
    }

    //  Printer admin structures
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FORM_INFO_OEM
    {
        /// <summary>
        /// Fields are marshaled in declaration order with Unicode strings, so the order and type of
        /// each field fix the native layout.
        /// </summary>
        public UInt32 Flags;
        public UInt64 LPTSTR;
        /// <summary>
        /// FormName is marshaled as an inline fixed buffer of 32 characters, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String FormName;
        public UInt32 eOemForm;

        /// <summary>
        /// SIZEL and RECT are embedded inline as nested structs, so their layouts count toward this
        /// struct's size.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)]
        public SIZEL PhySize;
        [MarshalAs(UnmanagedType.Struct)]
        public RECT PhyImage;
        [MarshalAs(UnmanagedType.Struct)]
        public SIZEL LogSize;
        [MarshalAs(UnmanagedType.Struct)]
        public RECT LogImage;
    }

    /// <summary>
    /// Holds 18 short fields: four groups each of yellow, magenta, cyan and black under the
    /// prefixes P, C and G, then contrast, gamma and one balance per color. With no StructLayout
    /// attribute, it takes the default sequential layout of C# structs.
    /// </summary>
    public struct FARGO_COLOR_DATA
    {
        public short Pyellow;
        public short Pmagenta;
        public short Pcyan;
        public short Pblack;
        public short Cyellow;
        public short Cmagenta;
        public short Ccyan;
        public short Cblack;
        public short Gyellow;
        public short Gmagenta;
        public short Gcyan;
        public short Gblack;
        public short Contrast;
        public short Gamma;
        public short YBalance;
        public short MBalance;
        public short CBalance;
        public short KBalance;
    }
}
