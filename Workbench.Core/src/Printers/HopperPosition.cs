/*
 * Hopper states: HOPPER_ERROR is -1 and HOPPER_STATE_UNKNOWN is 0, and the rest count up
 * implicitly from 1, so CALIBRATING_SENSOR is 11.
 */
namespace Workbench.Core.Printers
{
    public enum HopperPosition
    {
        HOPPER_ERROR = -1,
        HOPPER_STATE_UNKNOWN = 0,
        HOPPER_IS_GOING_UP,
        HOPPER_IS_GOING_DOWN,
        HOPPER_IS_GOING_LEFT,
        HOPPER_IS_GOING_RIGHT,
        HOPPER_IS_GOING_RIGHT_A_LITTLE,
        HOPPER_IS_UP,
        HOPPER_IS_DOWN,
        HOPPER_IS_LEFT,
        HOPPER_IS_RIGHT,
        HOPPER_SENSOR_NOT_CALIBRATED,
        CALIBRATING_SENSOR
    }
}
