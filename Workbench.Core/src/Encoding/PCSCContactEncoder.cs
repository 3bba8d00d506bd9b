using System;
using System.Linq;
using System.Text;
using System.Threading;
using Workbench.Core.PCSC;

using Workbench.Core.Properties;

using System.Drawing.Imaging;

namespace Workbench.Core.Encoding
{
	/// <summary>
	/// ContactEncoder over a PC/SC reader. Initialize creates mSmartCardReader, so calling any
	/// Transmit before it throws NullReferenceException; Close then does nothing.
	/// </summary>
	class PCSCContactEncoder : ContactEncoder
	{
        /// <summary>
        /// The smart card resource manager provides access to smart 
        /// card readers. Use this class to get card status, list 
        /// readers, and establish connections with the readers.
        /// </summary>
        public SmartCardResMgr mSmartCardResMgr;
        /// <summary>
        /// Card readers are accessed through this class. It provides 
        /// a few methods to query for reader information, and two 
        /// abstract methods used to connect and disconnect the card
        /// reader. We use a context object provided by its resource
        /// manager object to create an instance of this class.
        /// </summary>
        private SmartCardReader mSmartCardReader;

        /// <summary>
        /// The name of the actually connected reader (mSmartCardReader 
        /// should contain only one connection actually, but when user 
        /// switches the reader, mSmartCardReader will contain both the 
        /// connection before the previous and the new one, therefore we
        /// need to know which one is the actual one).
        /// </summary>
        private string ReaderName = string.Empty;
        

        /// <summary>
        /// This function releases the contact encoder resources.
        /// </summary>
        /// <exception cref="EncoderException">Exception in the contact encoder.</exception>
        public override void Close()
        {
            // Initialize failed before the reader was made: there is nothing to release.
            if (mSmartCardReader == null) return;
            // Any card connection is released before the direct-mode connection below is opened.
            if (mSmartCardReader.IsConnected)
            {
                mSmartCardReader.Disconnect(SCardDisposition.LeaveCard);
            }
            // Readers whose name contains "LAN", in any case, get a control command on close.
            if(ReaderName.ToUpper().Contains("LAN"))
            {
                byte[] OutControl = new byte[512];
                byte[] InControl = new byte[512];
                // 0x1770 = 6000. BitConverter replaces the 512-byte array with 4 bytes in machine
                // byte order.
                UInt32 value = 0x1770; //6000 = 6 s
                OutControl = BitConverter.GetBytes(value);
                if (mSmartCardReader.Connect(ReaderName, SCardAccessMode.Direct, SCardProtocolIdentifiers.Optimal))
                {
                    try
                    {
                        // Control failures are ignored so Close still disconnects.
                        mSmartCardReader.Control(SmartCardReader.SCardCtlCode(3411), OutControl, out InControl);
                    }
                    catch (Exception)
                    {
                        //nothing to handle
                    }
                    // Reached only when the direct connection opened.
                    mSmartCardReader.Disconnect(SCardDisposition.LeaveCard);
                }
            }
            
        }

        /// <summary>
		/// This function initializes the Contact Encoder based upon Reader 
		/// name and specific requirements.
        /// Throws: Nothing
        /// </summary>
        public override SmartCardResMgr Initialize(string strReader)
        {
            // Every exception is caught and reported, so callers get no exception on failure. They
            // only get whatever manager exists.
            try
            {
                mSmartCardResMgr = new SmartCardResMgr();
                mSmartCardResMgr.EstablishContext(SCardContextScope.System);
                mSmartCardReader = new SmartCardReader(mSmartCardResMgr);
                updateStatus(string.Format(Resources.SC_AttemptingToContactReader, strReader));

                // Connect is being constantly attempted because of hardware issues
                // with HID Encoding Station.

                // Pause for readers that need it
                if(strReader.ToUpper().Contains("LAN"))
                {
                    byte[] OutControl = new byte[512];
                    byte[] InControl = new byte[512];
                    UInt32 value = 0x1770; //6000 = 6 s
                    OutControl = BitConverter.GetBytes(value);
                    // Direct mode lets the control command reach the reader without a card.
                    if (mSmartCardReader.Connect(strReader, SCardAccessMode.Direct, SCardProtocolIdentifiers.Optimal))
                    {
                        try
                        {
                            mSmartCardReader.Control(SmartCardReader.SCardCtlCode(3410), OutControl, out InControl);
                        }
                        catch (Exception)
                        {
                            //nothing to handle
                        }
                        // The 5 s pause happens only when the direct connection succeeded.
                        Thread.Sleep(5000);
                        mSmartCardReader.Disconnect(SCardDisposition.LeaveCard);
                    }

                }


                bool bConnectSuccessful = false;
                // The counter is decremented before the ">= 0" test, so the outer loop runs at
                // most 11 times. The inner loop polls at most 4 times, 3 down to -1. One attempt
                // can take about 500 + 4 × (500 + 1000) ms, so roughly 71.5 s in all.
                int nMaxRetryCount = 10;
                SCStateInfo objSCStateInfo = new SCStateInfo();
                objSCStateInfo.sReaderName = strReader;
                // Both states start as Unaware, so the first status poll reports the reader's
                // current state.
                objSCStateInfo.nCurrentState = SCStates.Unaware;
                objSCStateInfo.nEventState = SCStates.Unaware;
                do
                {
                    nMaxRetryCount--;
                    updateStatus("trying to SCardConnect");
                    Thread.Sleep(500);
                    // The loop ends once Connect succeeds, once the reader reports InUse, or when
                    // retries run out. It never throws on exhaustion.
                    bConnectSuccessful = mSmartCardReader.Connect(strReader, SCardAccessMode.Shared, SCardProtocolIdentifiers.T0 | SCardProtocolIdentifiers.T1);
                    int nMaxRetryCountForIsCardPresent = 3;
                    do
                    {
                        nMaxRetryCountForIsCardPresent--;
                        Thread.Sleep(500);
                        mSmartCardResMgr.GetStatusChange(1000, ref objSCStateInfo);
                    }
                    while ((objSCStateInfo.nEventState & SCStates.InUse) != SCStates.InUse && nMaxRetryCountForIsCardPresent >= 0);
                }
                while ((bConnectSuccessful == false) && (objSCStateInfo.nEventState & SCStates.InUse) != SCStates.InUse && (nMaxRetryCount >= 0));

                // Set even if no connection succeeded. Close relies on this name for its LAN
                // check.
                ReaderName = strReader;
                
            }
            catch (System.InvalidOperationException ex)
            {
                updateStatus(string.Format(Resources.SC_NoCardDetected, ex.Message, ex.InnerException));
            }
            catch (SmartCardException ex)
            {
                updateStatus(string.Format(Resources.SC_NoCardDetected, ex.Message, ex.InnerException));
            }
            // SCARD_E_BAD_SEEK being thrown over on previous exception, so catch normally to prevent crash
            catch (System.Exception ex)
            {
                // Only written to the console. Any updateStatus reporting is skipped here.
                Console.WriteLine("{0} {1}", ex.InnerException, ex.Message);
            }

            // Returned even on failure, and null if the manager constructor threw.
            return (mSmartCardResMgr);
        }
        /// <summary>
        /// Use this function to transmit data to smart card
        /// </summary>
        /// <param name="bytSendBuffer">Input array to encoder with associated data</param>
        /// <param name="bytReceiveBuffer">Output array from smartcard after encoding</param>
        /// <returns> always 9</returns>
        /// <exception cref="EncoderException">Exception in the contact encoder.</exception>
        public override int Transmit(byte[] bytSendBuffer, out byte[] bytReceiveBuffer)
        {
           // The 9 is constant and carries no status. Callers must check the response with
           // UpdateCommandStatus.
           mSmartCardReader.Transmit(bytSendBuffer, out bytReceiveBuffer);
           return 9;
        }

        /// <summary>
        /// Send iClass cards
        /// </summary>
        public override int iClassTransmit(byte[] bytSendBuffer, out byte[] bytReceiveBuffer)
        {
            mSmartCardReader.iClassTransmit(bytSendBuffer, out bytReceiveBuffer);
            return 9;
        }

        /// <summary>
        /// gets UID
        /// </summary>
        public override int iClassGetUID(out byte[] bytUIDBuffer)
        {
            mSmartCardReader.iClassGetUID(out bytUIDBuffer);
            return 9;
        }
        
        public override SCardReaderState Status(out byte[] byteATR, out SCardReaderState eState, out SCardProtocolIdentifiers eProtocol)
        {
            return mSmartCardReader.Status(out byteATR, out eState, out eProtocol);
        }

        /// <summary>
        /// Function to Query reader capabilities, like DisplayWidth, DisplayHeight etc
        /// </summary>
        public string GetReaderCapabilitiesIntToString(SCardReaderCapability ReaderCapability)
        {
            return Convert.ToString(mSmartCardReader.GetReaderCapabilitiesInteger(ReaderCapability,0));              
        }

        public string GetReaderCapabilitiesByteToString(SCardReaderCapability ReaderCapability)
		{
			// The byte is widened to int so it prints as a decimal number.
			int Value = (int)mSmartCardReader.GetReaderCapabilitiesByte(ReaderCapability);
			return Convert.ToString(Value);
        }

        public string getVendorIFDVersion()
        {
            try
            {
                // A null reader or version lands here and yields the unknown-error text instead of
                // throwing.
                return mSmartCardReader.VendorIFDVersion.ToString();
            }
            catch (NullReferenceException)
            {
                return Resources.SC_UnknownError;
            }
        }

        /// <summary>
        /// Function to Query reader capabilities, like Reader Name, Reader Version, etc.)
        /// </summary>
        public string GetReaderCapabilitiesString(SCardReaderCapability ReaderCapability)
        {
            return mSmartCardReader.GetReaderCapabilitiesString(ReaderCapability);
        }

        private void updateStatus(string strStatus)
        {
            // Uses Write, not WriteLine, so successive messages run together on one line.
            System.Console.Write(strStatus);
        }

        /// <summary>
        /// Process the array returned from transmit to determine if the card
        /// succeeded in accomplishing the intended task.
        /// </summary>
        /// <returns>Print the last command status/error in the receive box.</returns>
        public override string GetLastCommandStatusString()
        {
            // mnLastCommandStatus is the status word SW1SW2 as one number. For example, SW1 0x90
            // and SW2 0x00 give 0x9000.
            string strReturn = string.Format(Resources.SC_LastCommandStatus, mnLastCommandStatus);
            switch (mnLastCommandStatus)
            {
                ////Status Words
                case 0x6300:
                    strReturn += Resources.SC_InvalidSecretCode;
                    break;
                case 0x6581:
                    strReturn += Resources.SC_UnknownMode;
                    break;
                case 0x6700:
                    strReturn += Resources.SC_InvalidLength;
                    break;
                case 0x6982:
                    strReturn += Resources.SC_SecurityNotSatisfied;
                    break;
                case 0x6B00:
                    strReturn += Resources.SC_InvalidP2Parameter;
                    break;
                case 0x6D00:
                    strReturn += Resources.SC_InvalidInstructionByte;
                    break;
                case 0x9000:
                    strReturn += Resources.SC_CommandSucceeded;
                    break;
                // Any status word not listed, including the 61xx and 6Cxx families, gets the
                // unknown-error text.
                default:
                    strReturn += Resources.SC_UnknownError;
                    break;
            }
            return strReturn;
        }
    }    
}
