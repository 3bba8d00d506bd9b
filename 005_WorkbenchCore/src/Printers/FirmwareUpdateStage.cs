namespace Workbench.Core.Printers
{
    /// <summary>
    /// Stages are listed in order. UpdateTimedOut ends an update without reaching UpdateComplete.
    /// </summary>
    public enum FirmwareUpdateStage
    {
        Downloading = 0,
        PreparingToUpdate = 1,
        BeginningUpdate = 2,
        Updating = 3,
        FinalizingUpdate = 4,
        UpdateComplete = 5,
        UpdateTimedOut = 6
    }
}
