/*
 * Outcomes of an encoder firmware check: current, upgrade needed, not possible, missing libraries,
 * or error.
 */
namespace Workbench.Core.Encoding.SAMEncoder
{
    public enum FirmwareStatus
    {
        Current,
        UpgradeRequired,
        UpgradeNotPossible,
        DowngradeNotPossible,
        MissingCoreLibs,
        Error
    }
}
