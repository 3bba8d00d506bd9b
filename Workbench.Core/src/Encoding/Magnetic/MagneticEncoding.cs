/*
 * Holds one track object for each of magnetic tracks 1 to 3 and drives a printer to read a card's
 * stripe into them. The constructor sets up the three tracks as ISO, and PopulateTrack and the
 * sentinel setters then change a track chosen by its number. Read moves the card to the read head
 * and waits, then calls ReadMagData. ReadMagData takes the three raw strings from the SDK card
 * object and hands them to DecodeTrackData, which stores and decodes them in the track objects.
 * WaitForMagDocked is a separate poll that reports whether the card reached the swipe area in
 * time.
 */
using System;
using System.Threading;

using Workbench.Core.Printers;

using Fargo.PrinterSDK;

using System.Xml.Serialization;
using Workbench.Core.Enums;

namespace Workbench.Core.Encoding.Magnetic
{
    /// <summary>
    /// The MagneticEncoding class encapsulates encode/read functionality for magnetic stripes in all supported iD card printers
    /// </summary>
    public class MagneticEncoding
    {
        /// <summary>
        /// Property that provides Track1 MagneticEncodingTrack Object for Track 1 operations
        /// </summary>
        public MagneticEncodingTrack Track1 { get; set; }
        /// <summary>
        /// Property that provides Track2 MagneticEncodingTrack Object for Track 2 operations
        /// </summary>
        public MagneticEncodingTrack Track2 { get; set; }
        /// <summary>
        /// Property that provides Track3 MagneticEncodingTrack Object for Track 3 operations
        /// </summary>
        public MagneticEncodingTrack Track3 { get; set; }

        public bool AppendSentinels = true;

        public MagneticEncoding()
        {
            // Each track is given its number and ISO format, so a track that is never populated
            // still has a defined number and format.
            Track1 = new MagneticEncodingTrack();
            Track1.TrackNumber = MagneticTrackNumber.One;
            Track1.EncodingFormat = TrackEncodingFormat.ISO;

            Track2 = new MagneticEncodingTrack();
            Track2.TrackNumber = MagneticTrackNumber.Two;
            Track2.EncodingFormat = TrackEncodingFormat.ISO;

            Track3 = new MagneticEncodingTrack();
            Track3.TrackNumber = MagneticTrackNumber.Three;
            Track3.EncodingFormat = TrackEncodingFormat.ISO;
		}
		/// <summary>
		/// This function simplifies the process of populating track data property
		/// </summary>
		public void PopulateTrack(MagneticTrackNumber trackNumber, string data, TrackEncodingFormat encoding)
        {

            // Replaces the whole track object rather than editing it, so call this before
            // SetStartSentinel or SetEndSentinel for the same track, or their values stay on the
            // discarded object. A track number outside One to Three changes nothing.
            switch (trackNumber)
            {
                case MagneticTrackNumber.One:
                    Track1 = new MagneticEncodingTrack(encoding,  data);
                    break;
                case MagneticTrackNumber.Two:
                    Track2 = new MagneticEncodingTrack(encoding,  data);
                    break;
                case MagneticTrackNumber.Three:
                    Track3 = new MagneticEncodingTrack(encoding, data);
                    break;
            }
        }

        public void SetStartSentinel(MagneticTrackNumber trackNumber, string startSentinel)
        {

            // Changes the current track object in place, with no effect for an unmatched track
            // number.
            switch (trackNumber)
            {
                case MagneticTrackNumber.One:
                    Track1.StartSentinel = startSentinel;
                    break;
                case MagneticTrackNumber.Two:
                    Track2.StartSentinel = startSentinel;
                    break;
                case MagneticTrackNumber.Three:
                    Track3.StartSentinel = startSentinel;
                    break;
            }
        }
        public void SetEndSentinel(MagneticTrackNumber trackNumber, string endSentinel)
        {

            switch (trackNumber)
            {
                case MagneticTrackNumber.One:
                    Track1.EndSentinel = endSentinel;
                    break;
                case MagneticTrackNumber.Two:
                    Track2.EndSentinel = endSentinel;
                    break;
                case MagneticTrackNumber.Three:
                    Track3.EndSentinel = endSentinel;
                    break;
            }
        }


		/// <summary>
        /// Method that invokes hardware and triggers the magnetic stripe read
        /// </summary>
        public void Read(IWorkbenchPrinter printer)
        {
            // Both steps stay on: the card is ejected after the read, and the code waits for
            // printer activity first.
            Read(printer, true, true);
        }

        public void Read(IWorkbenchPrinter printer, bool ejectAfterRead = true, bool waitForActivity = true)
        {
            // The card goes to the read head before any waiting, so the activity polling below
            // watches the card in transit.
            Movement move = new Movement(printer.InstalledName);
            PrinterInfo printerInfo = PrinterManager.Instance.GetPrinterInfo(printer);
            move.MoveTo(Station.ReadHead, 0);

            if (waitForActivity)
            {
                CurrentActivity currentActivity;
                // Environment.TickCount is in milliseconds, so the 10000 limit below caps the
                // polling at about 10 seconds.
                int startTickCount = Environment.TickCount;
                do
                {
                    if (10000 < (Environment.TickCount - startTickCount))
                        break;
                    Thread.Sleep(250);
                    // Polls every 250 ms and stops when the card reaches the swipe area or the
                    // activity reads as -1. If neither happens, the timeout ends the loop.
                    currentActivity = printerInfo.CurrentActivity();
                } while (currentActivity != CurrentActivity.MagSwipeArea && (int)currentActivity != -1);

                // A fixed 10-second pause follows the polling in every case, so this path can take
                // about 20 seconds before the read.
                Thread.Sleep(10000);
            }
            else
            {
                // Without polling, one second is allowed before reading.
                Thread.Sleep(1000);
            }

            ReadMagData(printer);

            //read finished, now move back to the input hopper to eject
            if (ejectAfterRead)
                move.MoveTo(Station.Input, 0);
		}


        public void ReadMagData(IWorkbenchPrinter printer)
        {
            MagneticStripeCard magCard = new MagneticStripeCard(printer.InstalledName);

            string track1Data, track2Data, track3Data;
            // All three tracks are fetched in one call. Each out string then goes to the matching
            // track in the same order.
            magCard.GetMagneticData(out track1Data, out track2Data, out track3Data);

            DecodeTrackData(printer, track1Data, track2Data, track3Data);
        }

        public bool WaitForMagDocked(IWorkbenchPrinter printer, int timeout = 10)
        {
            CurrentActivity currentActivity;

            int startTickCount = Environment.TickCount;

            PrinterInfo printerInfo = PrinterManager.Instance.GetPrinterInfo(printer);

            do
            {
                // The timeout is in seconds. With the default of 10, polling gives up once more
                // than 10000 ms have passed.
                if ((timeout * 1000) < (Environment.TickCount - startTickCount))
                {
                    return false;
                }

                Thread.Sleep(250);
                currentActivity = printerInfo.CurrentActivity();

            } while (currentActivity != CurrentActivity.MagSwipeArea);

            // Unlike the loop in Read, an activity of -1 does not end this wait. Only the swipe
            // area returns true.
            return true;
        }

        private void DecodeTrackData(IWorkbenchPrinter printer, string track1Data, string track2Data, string track3Data)
        {
            // Neo printers: limit track data to 256 characters
            if (printer.Model.ModelFamily == ModelFamily.Neo)
            {
                // For Neo models, longer data is cut to its first 256 characters. A 300-character
                // track 1, for example, keeps characters 0 to 255.
                if (track1Data.Length > 256)
                    track1Data = track1Data.Remove(256);

                if (track2Data.Length > 256)
                    track2Data = track2Data.Remove(256);

                if (track3Data.Length > 256)
                    track3Data = track3Data.Remove(256);
            }

            // All three tracks get their raw data first, and only then is each one decoded.
            Track1.EncodedData = track1Data;
            Track2.EncodedData = track2Data;
            Track3.EncodedData = track3Data;

            Track1.DecodeTrackData();
            Track2.DecodeTrackData();
            Track3.DecodeTrackData();
        }
    }
}
