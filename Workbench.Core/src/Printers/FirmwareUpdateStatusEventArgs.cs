/*
 * Wraps a new FirmwareUpdateStatus for event handlers, starting it at "0%" progress and a default
 * DateTime.
 */
using System;

namespace Workbench.Core.Printers
{
    public class FirmwareUpdateStatusEventArgs : EventArgs
    {
		public FirmwareUpdateStatusEventArgs(string printerName, FirmwareUpdateStage stage)
		{
		    UpdateStatus = new FirmwareUpdateStatus(printerName, stage) {Elapsed = new DateTime(), Progress = "0%"};
		}

		public FirmwareUpdateStatus UpdateStatus { get; set; }
    }
}
