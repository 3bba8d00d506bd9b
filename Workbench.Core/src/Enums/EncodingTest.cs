/*
 * Numbered operations of a reader test: dock, run the test, eject, then queries for vendor name,
 * IFD version and type, reader names and maximum data rate.
 */
namespace Workbench.Core.Enums
{
    public enum EncodingTest
    {
        Dock = 0,
        PerformReaderTest = 1,
        Eject = 2,
        GetVendorName = 3,
        GetVendorIFDVersion = 4,
        GetVendorIFDType = 5,
        GetReaderSystemName = 6,
        GetReaderFriendlyName = 7,
        GetReaderMaxDataRate = 8
    }
}
