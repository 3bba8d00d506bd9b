/*
 * Runs a serial-number test against a printer's proximity card encoder. Dock moves the card to the
 * proximity station on a background task, logging and reporting any failure instead of throwing
 * it. The serial read opens a ProximityCard handle, reads at the contactless hopper location,
 * reports the serial, and closes the handle.
 */
using System;
using System.Linq;
using System.Text;
using Fargo.PrinterSDK;
using System.Threading.Tasks;
using NLog;
using Workbench.Core.Printers;

namespace Workbench.Core.Encoding.SmartCards
{
    public class PROX : SmartCard
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public bool UseCypress
        {
            get;
            set;
        }

        public PROX(IWorkbenchPrinter printer, string portName)
            : base()
        {
            CurrentPrinter = printer;
            PortName = portName;
            CardTypeName = "PROX";
            CardType = SmartCardType.PROX;
            COMSupport = true;
            SmartCardTests.Add(new SmartCardTest("Read Card Serial", ReadSerialNumber));
        }

        public override void Dock()
        {
            Task.Factory.StartNew(() =>
            {
                var move = new Movement(CurrentPrinter.InstalledName);

                move.MoveTo(Station.Proximity_Station);
            }).ContinueWith(t =>
            {
                if (t.Exception == null) return;

                var ex = t.Exception.Flatten();

                logger.InfoException($"Error ejecting.", ex.InnerException);
                OnResponseReceived($"Error ejecting.");
            });
        }

        public void ReadSerialNumber()
        {
            // Only the HDP600 model type sets this flag, which is passed to the ProximityCard
            // constructor.
            bool isHDP = CurrentPrinter.Model.ModelType == PrinterModelType.HDP600CardPrinter;

            ProximityCard hid = new ProximityCard(CurrentPrinter.InstalledName, PortName, isHDP);

            var response = hid.ReadCard(InputHopper.Hopper_ContactlessLocation);

            // A null or empty response skips the report, so a failed read sends no message at all.
            // The reported value is LastSNRead, not the response itself. Close runs either way.
            if (!String.IsNullOrEmpty(response))
            {
                OnResponseReceived(hid.LastSNRead);
            }
            hid.Close();
        }
    }
}
