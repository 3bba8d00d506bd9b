/*
 * How a printer is reached, over Ethernet or USB, with values zero and one.
 */
namespace Workbench.Core
{
    public enum PrinterConnectionType
    {
        Ethernet,
        USB
    }
}
