/*
 * Laminate kinds, with eNO_LAM as -1; no member has the value 1 or 2, so a cast from those gives
 * an unnamed value.
 */
namespace Workbench.Core.Printers
{
    public enum LamTypes
    {
        eNO_LAM = -1,
        eLAM_FILM = 0,
        eLAM_06_POLYGUARD = 3,
        eLAM_10_POLYGUARD = 4,
        eLAM_ALT_PATCH = 5,
        eLAM_REG_FILM = 6,
        eLAM_HOLO_FILM = 7
    }
}
