/*
 * Runs serial-number and read/write tests against a printer's iCLASS encoder and reports each
 * result as text. The fields fix the key indexes and the data block used by every select, write
 * and read. Dock moves the card to the contactless station in the background, logging and
 * reporting failures. The read/write test writes a fixed pattern and closes the handle, then
 * reselects the key and card and reads the same block back.
 */
using System;
using System.Text;
using Fargo.PrinterSDK;
using System.Threading.Tasks;
using NLog;
using Fargo.PrinterSDK.Extensions;
using Workbench.Core.Printers;

namespace Workbench.Core.Encoding.SmartCards
{
    public class iClass : SmartCard
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both key indexes go to SelectCard for the write and again for the read, so both halves
        /// of the test use the same keys.
        /// </summary>
        private int applicationKey = 1;
        private int readerKey = 1;
        /// <summary>
        /// The block written and then read back; change it and the test simply moves to another
        /// block.
        /// </summary>
        private int blockNumber = 8;

        public iClass(IWorkbenchPrinter printer, string portName)
            : base()
        {
            CurrentPrinter = printer;
            PortName = portName;
            CardTypeName = "iClass";
            CardType = SmartCardType.iClass;
            COMSupport = true;
            SmartCardTests.Add(new SmartCardTest("Get Card Serial Number", ReadSerialNumber));

            SmartCardTests.Add(new SmartCardTest("Run Read / Write Test", ReadWriteTest));
        }

        public override void Dock()
        {
            Task.Factory.StartNew(() =>
            {
                var move = new Movement(CurrentPrinter.InstalledName);

                move.MoveTo(Station.Contactless_Station);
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
            var iclass = new iCLASSCard(CurrentPrinter.InstalledName, PortName);

            var response = iclass.ReadCard(InputHopper.Hopper_ContactlessLocation);

            OnResponseReceived(response);

            iclass.Close();
        }

        public void ReadWriteTest()
        {
            var iclass = new iCLASSCard(CurrentPrinter.InstalledName, PortName);

            iclass.SelectCard(applicationKey, readerKey);

            // "Testing1" is eight characters, the size of one iCLASS block. The write has no
            // try/catch around it.
            iclass.WriteBlock(blockNumber, "Testing1".ToByteArray());

            iclass.Close();

            string result;
            // Only the read half is guarded. Any exception while reselecting or reading becomes a
            // fixed message, and the handle is still closed.
            try
            {
                // The key is selected again here because the earlier Close ended the write
                // session.
                iclass.SelectCurrentKey(readerKey);
                iclass.SelectCard(applicationKey, readerKey);
                byte[] data = iclass.ReadBlock(blockNumber);
                result = data.BytesToString();
                iclass.Close();
            }
            catch
            {
                result = "Error reading iClass block";
                iclass.Close();
            }
            OnResponseReceived(result);
        }
    }
}
