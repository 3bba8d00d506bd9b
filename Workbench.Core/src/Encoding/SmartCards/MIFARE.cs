/*
 * Runs diagnostic tests against a printer's contactless MIFARE encoder and reports each result as
 * text through OnResponseReceived. The constructor registers three named tests. Each test opens
 * its own MIFARECard handle on the printer's installed name and port, performs its SDK calls, then
 * closes the handle. Dock moves the card to the contactless station in the background; a failure
 * there is logged and reported, not thrown.
 */
using System;
using System.Text;
using Fargo.PrinterSDK;
using System.Threading.Tasks;
using Fargo.PrinterSDK.Extensions;
using Workbench.Core.Printers;
using NLog;

namespace Workbench.Core.Encoding.SmartCards
{
    public class MIFARE : SmartCard
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public bool UseCypress
        {
            get;
            set;
        }

        public MIFARE(IWorkbenchPrinter printer, string portName)
            : base()
        {
            CurrentPrinter = printer;
            PortName = portName;
            CardTypeName = "MIFARE";
            CardType = SmartCardType.MIFARE;
            COMSupport = true;
            SmartCardTests.Add(new SmartCardTest("Read Card Serial", ReadSerialNumber));

            SmartCardTests.Add(new SmartCardTest("Run Read / Write Test", ReadWriteTest));
            SmartCardTests.Add(new SmartCardTest("Get Reader Information", GetReaderInformation));
        }

        public override void Dock()
        {
            // The move runs on a background task, so Dock returns before the card reaches the
            // contactless station.
            Task.Factory.StartNew(() =>
            {
                var move = new Movement(CurrentPrinter.InstalledName);

                move.MoveTo(Station.Contactless_Station);
            }).ContinueWith(t =>
            {
                // The continuation also runs when the move succeeds. In that case Exception is
                // null, so it returns without reporting anything.
                if (t.Exception == null) return;

                // Flatten collapses nested AggregateExceptions, so InnerException is the move's
                // first underlying failure.
                var ex = t.Exception.Flatten();

                logger.InfoException($"Error ejecting.", ex.InnerException);
                OnResponseReceived($"Error ejecting.");
            });
        }

        public void ReadSerialNumber()
        {
            var smartcardContactless = new MIFARECard(CurrentPrinter.InstalledName, PortName);
            var response = smartcardContactless.SelectFirstCard();
            OnResponseReceived(response);
            smartcardContactless.Close();
        }

        public void ReadWriteTest()
        {
            // VerifyComm opens and closes its own handle, so this test starts with no connection
            // held.
            if (!VerifyComm())
            {
                OnResponseReceived("Unable to communicate with encoder");
                return;
            }
            var chip = new MIFARECard(CurrentPrinter.InstalledName, PortName);
            var mifareCardType = MIFARECardType.AutoDetect_MifareClassic_MifareUltralight;
            var stateControl = MIFAREAuthenticateStateControl.Transceive;
            short returnCode = 0;
            // The pattern is 16 characters, one MIFARE Classic block. The same block 5 is written
            // and then read back, so a working card echoes this text.
            var data = "Testing123456789".ToByteArray();
            // returnCode is overwritten by the read and never checked. The test is judged only by
            // the text it reports.
            chip.WriteBlock(mifareCardType, stateControl, 5, data, out returnCode);

            chip.Close();

            var response = chip.ReadBlock(mifareCardType, stateControl, 5, out returnCode);

            chip.Close();

            string readData = response.BytesToString();
            OnResponseReceived(readData);
        }

        private bool VerifyComm()
        {
            var mifare = new MIFARECard(CurrentPrinter.InstalledName, PortName);
            var version = mifare.EncoderVersion();
            mifare.Close();
            // An encoder that gives no version string, null or empty, counts as unreachable.
            return !String.IsNullOrEmpty(version);
        }

        public void GetReaderInformation()
        {
            var mifare = new MIFARECard(CurrentPrinter.InstalledName, PortName);
            var version = mifare.EncoderVersion();
            mifare.Close();
            // Unlike VerifyComm, this reports the version string as returned, without checking for
            // empty.
            OnResponseReceived(version);
        }
    }

}
