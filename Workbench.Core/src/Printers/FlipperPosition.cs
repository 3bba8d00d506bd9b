/*
 * Card flipper states numbered 0 to 12, covering idle, the encoding positions, flipped, error,
 * FLIP_IN_PROCESS and NULLSTATE.
 */
namespace Workbench.Core.Printers
{
    public enum FlipperPosition
    {
        IDLESTATE = 0,
        FLIP_HOMESTATE = 1,
        LEVELSTATE = 2,
        MAGSTATE = 3,
        CONTACTSTATE = 4,
        CONTACTLESSSTATE = 5,
        FLIPPEDSTATE = 6,
        BACKFEEDSTATE = 7,
        VERTICAL_STATE = 8,
        ANGLESTATE = 9,
        ERROR_STATE = 10,
        FLIP_IN_PROCESS = 11,
        NULLSTATE = 12
    }
}
