/*
 * Printer activity codes grouped by numeric range: two negative values for unmapped and unknown, 0
 * to 6 for general states such as idle, printing and paused, the 20s for card handling, the 30s
 * for encoding, the 70s for transfer heating and cooling, and 90 for LamWaiting.
 */
namespace Workbench.Core.Printers
{
    public enum CurrentActivity
    {
        CurrentActivityUnmapped = -2,
        CurrentActivityUnknown = -1,
        CurrentActivityIdle = 0,
        CurrentActivityReady = 1,
        CurrentActivityPrinting = 2,
        CurrentActivityPaused = 3,
        CurrentActivityWaitingForEject = 4,
        CurrentActivityCancel = 5,
        CurrentActivityException = 6,
        CurrentActivityCardHopper = 20,
        CurrentActivityCardFeeding = 21,
        CurrentActivityCardFlipping = 22,
        CurrentActivityCardEjecting = 23,
        CurrentActivityCardHandoff = 24,
        CurrentActivityEncodeWait = 30,
        CurrentActivityEncodeMagStrip = 31,
        CurrentActivityEncodeContact = 32,
        CurrentActivityEncodeContactless = 33,
        CurrentActivityEncodeProx = 34,
        CurrentActivityTransferHeating = 70,
        CurrentActivityTransferCooling = 71,
        CurrentActivityTransferBusy = 72,
        CurrentActivityLamWaiting = 90
    }
}
