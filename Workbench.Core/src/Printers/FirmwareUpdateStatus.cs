/*
 * Describes one printer's firmware update as a printer name, a stage, a progress text and a time
 * value, and turns each stage into a localized string from the resource table.
 * FirmwareUpdateStageDisplay calls GetUpdateStageDisplay with Stage on every read, so it follows
 * any later change to Stage.
 */
using System;

namespace Workbench.Core.Printers
{
	public enum FirmwareUpdateStage
	{
		Downloading,
		PreparingToUpdate,
		BeginningUpdate,
		Updating,
		FinalizingUpdate,
		UpdateComplete,
        UpdateTimedOut
	}

    public class FirmwareUpdateStatus
    {
		public FirmwareUpdateStatus(string printerName, FirmwareUpdateStage stage)
		{
			PrinterName = printerName;
		    Stage = stage;
		}

        public String PrinterName { get; set; }
        public FirmwareUpdateStage Stage { get; set; }
        public String FirmwareUpdateStageDisplay
	    {
		    get
		    {
				return GetUpdateStageDisplay(this.Stage);
		    }
	    }

	    public string Progress { get; set; }
		/// <summary>
		/// Elapsed is a DateTime, not a TimeSpan; FirmwareUpdateStatusEventArgs starts it at the
		/// default DateTime, whose time of day is zero.
		/// </summary>
		public DateTime Elapsed { get; set; }
		/// <summary>
		/// Any value other than the seven named stages, such as a cast integer, throws
		/// ArgumentOutOfRangeException instead of returning fallback text.
		/// </summary>
		public string GetUpdateStageDisplay(FirmwareUpdateStage stage)
		{
			switch (stage)
			{
				case FirmwareUpdateStage.Downloading:
					return Workbench.Core.Properties.Resources.FirmwareUpdateStatus_GetUpdateStageDisplay_Downloading;
				case FirmwareUpdateStage.PreparingToUpdate:
					return Workbench.Core.Properties.Resources.FirmwareUpdateStatus_GetUpdateStageDisplay_Preparing_to_update;
				case FirmwareUpdateStage.BeginningUpdate:
					return Workbench.Core.Properties.Resources.FirmwareUpdateStatus_GetUpdateStageDisplay_Beginning_update;
				case FirmwareUpdateStage.Updating:
					return Workbench.Core.Properties.Resources.FirmwareUpdateStatus_GetUpdateStageDisplay_Updating____Please_wait_;
				case FirmwareUpdateStage.FinalizingUpdate:
					return Workbench.Core.Properties.Resources.FirmwareUpdateStatus_GetUpdateStageDisplay_Finalizing;
				case FirmwareUpdateStage.UpdateComplete:
					return Workbench.Core.Properties.Resources.FirmwareUpdateStatus_GetUpdateStageDisplay_Update_complete_;
				case FirmwareUpdateStage.UpdateTimedOut:
					return Workbench.Core.Properties.Resources.FirmwareUpdateStatus_GetUpdateStageDisplay_Timed_out__Try_again_later_;
				default:
					throw new ArgumentOutOfRangeException("stage");
			}
		}
    }

   
}
