/*
 * Runs diagnostic tests against PC/SC smart-card readers and reports each step as status text.
 * Static getters open a short-lived PCSCContactEncoder to read one reader property.
 * PerformReadTest waits for a card, matches its ATR against known byte patterns, and hands the
 * open encoder to the Gem memory, contactless (MIFARE or iClass) or prox routine. The
 * write/read-back tests reach the status text only through UpdateStatusText, which forwards to the
 * SmartCard given at construction. The SAM tests follow their own path: GPDispatcher, then
 * ArtemisSam, then a card programmer, then a secure session, then a field scan that returns the
 * card serial as upper-case hex.
 */
namespace Workbench.Core.Encoding
{
    using HidGlobal.Asn1.Messaging.Artemis;
    using HidGlobal.Asn1.Messaging.Artemis.Support;
    using HidGlobal.Smartcard;
    using HidGlobal.Smartcard.CardEdge.Artemis;
    using HidGlobal.Smartcard.CardEdge.DESfire;
    using HidGlobal.Smartcard.CardEdge.Mifare;
    using HidGlobal.UniversalEncoder;
    using HidGlobal.UniversalEncoder.Stubs.DESFireProgrammer;
    using HidGlobal.UniversalEncoder.Stubs.MifareProgrammer;
    using HidGlobal.UniversalEncoder.Stubs.PicopassProgrammer;
    using HidGlobal.UniversalEncoder.Stubs.ProxProgrammer;
    using HidGlobal.UniversalEncoder.Stubs.SeosProgrammer;
    using NLog;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;
    using System.Text;
    using System.Windows.Forms;
    using Workbench.Core.Encoding.SmartCards;
    using Workbench.Core.Printers;
    using Workbench.Core.PCSC;
    using Microsoft.Win32;
    using Workbench.Core.Printers.Encoding;

    /// <summary>
    /// Status text goes to the optional SmartCard through UpdateStatusText, and "no card" results
    /// go out through ECardTestEvent, so callers see progress only if they supplied one or
    /// subscribed to the other.
    /// </summary>
    public class PC_SC_Contact_Card : EncodingBase
    {
        /// <summary>
        /// Shared by all instances; used for the SAM version line, the DESFire hardware-info
        /// fallback and reader-list failures.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Assigned to SecureChannelMasterKey in each of the five SAM tests, always before
        /// StartSecureSession is called.
        /// </summary>
        private const string DEFAULT_SECURE_CHANNEL_KEY = "YOUR_SECURE_CHANNEL_MASTER_KEY";
        private string _readerName;
        /// <summary>
        /// Receives every UpdateStatusText message; stays null when the single-argument constructor
        /// is used, and those messages are then dropped.
        /// </summary>
        private SmartCard smartCard;

        /// <summary>
        /// Raised only by PerformReadTest, and only when waiting for a card fails with
        /// InvalidOperationException or SmartCardException.
        /// </summary>
        public event ECardTestEventHandler ECardTestEvent;
        /// <summary>
        /// Calls each subscriber in turn, moving the call onto the subscriber's own thread when its
        /// target implements ISynchronizeInvoke and reports InvokeRequired.
        /// </summary>
        protected virtual void OnECardTestEvent(ECardTestEventArgs e)
        {
            // Copying the delegate to a local fixes the subscriber list between the null check and
            // the loop, even if another thread unsubscribes meanwhile.
            ECardTestEventHandler handlers = this.ECardTestEvent;
            if (handlers != null)
            {
                // Walks the invocation list instead of invoking the multicast delegate once, so
                // each handler can be marshalled and guarded on its own.
                foreach (ECardTestEventHandler h in handlers.GetInvocationList())
                {
                    ISynchronizeInvoke isych = h.Target as ISynchronizeInvoke;
                    // Each handler has its own try, so an exception from one subscriber is
                    // discarded and the remaining subscribers are still called.
                    try
                    {
                        // Invoke is synchronous, so this method returns only after every handler
                        // has finished, including those run on a UI thread.
                        if ((isych != null) && (isych.InvokeRequired))
                            isych.Invoke(h, new object[] { e });
                        else
                            h(e);
                    }
                    catch { }
                }
            }
        }

        public string ReaderName
        {
            get { return _readerName; }
            set { _readerName = value; }
        }


        /// <summary>
        /// With this constructor smartCard stays null, so UpdateStatusText is a no-op and the card
        /// tests return their results without reporting any progress.
        /// </summary>
        public PC_SC_Contact_Card(IWorkbenchPrinter printer)
        {
            CurrentPrinter = printer;
        }

        /// <summary>
        /// Supplies the SmartCard whose OnResponseReceived receives every status line written by
        /// the tests below.
        /// </summary>
        public PC_SC_Contact_Card(IWorkbenchPrinter printer, SmartCard scard)
        {
            smartCard = scard;
            CurrentPrinter = printer;
        }

        /// <summary>
        /// Each reader-info getter creates and initializes a fresh encoder for the named reader on
        /// every call, and closes it once read. Nothing is cached between calls.
        /// </summary>
        public static string GetReaderVendorName(string strReader)
        {
            PCSCContactEncoder encoder = new PCSCContactEncoder();
            encoder.Initialize(strReader);
            string readerCapabilitiesString = encoder.GetReaderCapabilitiesString(SCardReaderCapability.VendorName);
            encoder.Close();
            return readerCapabilitiesString;
        }

        public static string GetReaderIFDSerialNo(string strReader)
        {
            PCSCContactEncoder encoder = new PCSCContactEncoder();
            encoder.Initialize(strReader);
            // Unlike the string getters, the serial number is read as raw capability bytes and
            // converted to a string by the encoder.
            string readerCapabilitiesByteToString = encoder.GetReaderCapabilitiesByteToString(SCardReaderCapability.VendorIFDSerialNo);
            encoder.Close();
            return readerCapabilitiesByteToString;
        }

        public static string GetReaderIFDVersion(string strReader)
        {
            PCSCContactEncoder encoder = new PCSCContactEncoder();
            encoder.Initialize(strReader);
            // The version comes from a dedicated encoder call, not from the generic capability
            // lookup the other getters use.
            string vendorIFDVersion = encoder.getVendorIFDVersion();
            encoder.Close();
            return vendorIFDVersion;
        }

        public static string GetReaderIFDType(string strReader)
        {
            PCSCContactEncoder encoder = new PCSCContactEncoder();
            encoder.Initialize(strReader);
            string readerCapabilitiesString = encoder.GetReaderCapabilitiesString(SCardReaderCapability.VendorIFDType);
            encoder.Close();
            return readerCapabilitiesString;
        }

        public static string GetReaderSystemName(string strReader)
        {
            PCSCContactEncoder encoder = new PCSCContactEncoder();
            encoder.Initialize(strReader);
            string readerCapabilitiesString = encoder.GetReaderCapabilitiesString(SCardReaderCapability.DeviceSystemName);
            encoder.Close();
            return readerCapabilitiesString;
        }

        public static string GetReaderFriendlyName(string strReader)
        {
            PCSCContactEncoder encoder = new PCSCContactEncoder();
            encoder.Initialize(strReader);
            string readerCapabilitiesString = encoder.GetReaderCapabilitiesString(SCardReaderCapability.DeviceFriendlyName);
            encoder.Close();
            return readerCapabilitiesString;
        }

        public static string GetReaderMaxDataRate(string strReader)
        {
            PCSCContactEncoder encoder = new PCSCContactEncoder();
            encoder.Initialize(strReader);
            // The data rate is read as an integer capability and returned as its string form.
            string readerCapabilitiesIntToString = encoder.GetReaderCapabilitiesIntToString(SCardReaderCapability.ProtocolMaxDataRate);
            encoder.Close();
            return readerCapabilitiesIntToString;
        }

        /// <summary>
        /// Tries a fixed list of prox formats against the ATR, reports the facility code and card
        /// number of the first match, and returns whether any matched; formatName stays "Unknown"
        /// when none does.
        /// </summary>
        private bool ParseProxATR(byte[] atr, out string formatName)
        {
            bool matched = false;
            // Writes 0xfe to the CardMan ProxFormat registry value for the duration of the parse
            // and keeps the value it replaced so it can be written back at the end.
            int iKeySetting = this.setRegKey(0xfe); // set initial value
            formatName = "Unknown";
            string fc = string.Empty;
            string cn = string.Empty;
            // The formats are tried in array order and the loop stops at the first TryParse that
            // succeeds, so an ATR accepted by two formats is reported as the earlier one.
            ProxFormat h10301 = new ProxFormat("H10301", new byte[] { 0x3b, 6, 1 }, 2, 3);
            ProxFormat h10302 = new ProxFormat("H10302", new byte[] { 0x3b, 7, 2 }, 0, 6);
            ProxFormat h10320 = new ProxFormat("H10320", new byte[] { 0x3b, 5, 20 }, 0, 4);
            ProxFormat corp1K = new ProxFormat("Corp1K", new byte[] { 0x3b, 7, 100 }, 2, 4);
            foreach (ProxFormat format in new ProxFormat[] { h10301, h10302, h10320, corp1K })
            {
                // fc and cn are only used inside this branch; on a failed TryParse they are not
                // shown.
                if (format.TryParse(atr, out fc, out cn))
                {
                    formatName = format.Name;
                    this.UpdateStatusText(string.Format(Properties.Resources.FacilityCode, fc));
                    this.UpdateStatusText(string.Format(Properties.Resources.CardNumber, cn));
                    matched = true;
                    break;
                }
            }
            // Writes back the value setRegKey returned at the start; its own return value is
            // ignored here.
            this.setRegKey(iKeySetting);
            return matched;
        }

        /// <summary>
        /// Replaces the ProxFormat value under HKLM\System\CurrentControlSet\Control\CardMan and
        /// returns the value that was there before. It returns 0 when the value or the key is
        /// missing, or when access is denied, in which case an error line is also sent to the
        /// status text.
        /// </summary>
        private int setRegKey(int iValue)
        {
            int returnValue = 0;
            RegistryKey localMachine = Registry.LocalMachine;
            try
            {
                // Opening the key with write access needs rights to HKLM; both access-denied
                // exceptions are caught below.
                using (RegistryKey rootKey = localMachine.OpenSubKey(@"System\CurrentControlSet\Control\CardMan", true))
                {
                    // A missing ProxFormat value, or CardMan key, falls back to 0; without the key
                    // nothing is written.
                    int previous = (int)(rootKey?.GetValue("ProxFormat", 0) ?? 0);
                    rootKey?.SetValue("ProxFormat", iValue);  // This value controls the wiegand output on the scard
                    returnValue = previous; //  Return the current value
                }
            }
            catch (System.Security.SecurityException) //must not have administrative rights
            {
                this.UpdateStatusText("ERROR: Unable to set Registry Key");
            }
            catch (System.UnauthorizedAccessException) //must not have administrative rights
            {
                this.UpdateStatusText("ERROR: Unable to set Registry Key");
            }
            // Stays 0 when either catch ran, because returnValue is only set after SetValue
            // succeeds.
            return returnValue;
        }

        /// <summary>
        /// Opens a dispatcher and SAM for the reader only long enough to read the version; both are
        /// disposed by the nested using blocks.
        /// </summary>
        public string GetSamSIOVersion(string strReader)
        {
            string strMessage = null;
            using (IUniversalEncoderDispatcher universalEncoder = new GPDispatcher(strReader))
            {
                using (ArtemisSam samSio = universalEncoder.GetArtemisSam())
                {
                    SamVersionInfo versionInfo = samSio.GetVersionInfo();
                    // Only the first two version bytes are used; for example Version {1, 4}
                    // produces "SAM Version: 1.4", which is logged and returned.
                    strMessage = String.Format("SAM Version: {0}.{1}", versionInfo.Version[0].ToString(), versionInfo.Version[1].ToString());
                    logger.Info(strMessage);
                }
            }
            return strMessage;
        }

        /// <summary>
        /// Routes to the SAM test for the given card type; a type with no case here returns an
        /// empty string without touching the reader.
        /// </summary>
        public string PerformSAMReaderTest(string strReader, SmartCardType cardType)
        {
            string strCardInfoMessage = string.Empty;
            
            switch (cardType)
            {
                case SmartCardType.MIFARE:
                    strCardInfoMessage = MifareTestWithSAMEncoder(strReader);
                    break;
                case SmartCardType.PROX:
                    strCardInfoMessage = ProxTestWithSAMEncoder(strReader);
                    break;
                case SmartCardType.Seos:
                    strCardInfoMessage = SeosTestWithSAMEncoder(strReader);
                    break;
                case SmartCardType.iClass:
                    strCardInfoMessage = iClassTestWithSAMEncoder(strReader);
                    break;
                case SmartCardType.DesFire:
                    strCardInfoMessage = DesFireTestWithSAMEncoder(strReader);
                    break;
            }
            
            return strCardInfoMessage;
        }

        /// <summary>
        /// Opens a secure session with the SAM, scans the field for a card and returns its CSN as
        /// upper-case hex, for example "CSN: 04A1B2C3".
        /// </summary>
        public string MifareTestWithSAMEncoder(string strReader)
        {
            string strResponseMessage = string.Empty;
            using (IUniversalEncoderDispatcher ued = new GPDispatcher(strReader))
            {
                using (ArtemisSam arSam = ued.GetArtemisSam())
                {
                    using (MifareProgrammer mifareProgrammer = new MifareProgrammer(arSam))
                    {
                        // Set Secure Channel Master Key which will help you in establishing Secured Communication with SAM
                        mifareProgrammer.SecureChannelMasterKey = DEFAULT_SECURE_CHANNEL_KEY;
                        // Open Secure Channel to SAM
                        mifareProgrammer.StartSecureSession();
                        // Use ScanForCard method to read the basic card information.
                        CardInfo cinInformation = null;
                        // The scan is the only step inside the try, so the finally closes the
                        // secure session whether or not a card is found.
                        try
                        {
                            cinInformation = mifareProgrammer.ScanFieldForCard();
                        }
                        catch (ArtemisMessageException em)
                        {
                            // A missing card shows a modal error box before the exception
                            // propagates; any other ArtemisMessageException propagates without a
                            // message.
                            if (em.ErrorCode == ErrorCode.EnumType.ERROR_NO_CARD_IN_FIELD)
                                MessageBox.Show(Workbench.Core.Properties.Resources.CardNotFound, Workbench.Core.Properties.Resources.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            throw em;
                        }
                        finally
                        {
                            // Runs before the CSN is formatted, so the session is already closed
                            // when the result string is built.
                            mifareProgrammer.CloseSecureSession();
                        }

                        // Determine the card type by card csn .
                        MifareType mifareType = MifareHelper.DetermineChipType(cinInformation);

                        // cinInformation is non-null here because every failure of the scan
                        // rethrows and leaves the method.
                        strResponseMessage = String.Format("CSN: {0}", Extenstions.ByteArrayToHexString
                            (cinInformation.Csn).ToUpper());

                    }
                }
            }
            return strResponseMessage;
        }

        /// <summary>
        /// Powers the low-frequency field, configures it for reading and returns block 0 as the
        /// card identifier, then turns the field off again.
        /// </summary>
        public string ProxTestWithSAMEncoder(string strReader)
        {
            var strCardInfoMessage = string.Empty;
            using (IUniversalEncoderDispatcher ued = new GPDispatcher(strReader))
            {
                using (ArtemisSam samsio = ued.GetArtemisSam())
                {
                    using (ProxProgrammer proxProgrammer = new ProxProgrammer(samsio))
                    {
                        // Set Secure Channel Master Key which will help you in establishing Secured Communication with SAM
                        proxProgrammer.SecureChannelMasterKey = DEFAULT_SECURE_CHANNEL_KEY;
                        // Open Secure Channel to SAM
                        proxProgrammer.StartSecureSession();
                        LFCommandResponseCardInfo cardInfo = null;
                        try
                        {
                            // The steps must run in this order: TurnOn, then SetGain(8), then
                            // ConfigureForReading, and only then ReadBlock(0).
                            cardInfo = proxProgrammer.TurnOn();
                            proxProgrammer.SetGain(8);
                            proxProgrammer.ConfigureForReading();
                            // The block is inserted through its string form with String.Format;
                            // the separator differs from the other tests ("CSN :" rather than
                            // "CSN: ").
                            strCardInfoMessage = String.Format("CSN :{0}", proxProgrammer.ReadBlock(0));
                            proxProgrammer.TurnOff();
                        }
                        catch (ArtemisMessageException em)
                        {
                            if (em.ErrorCode == ErrorCode.EnumType.ERROR_NO_CARD_IN_FIELD)
                                MessageBox.Show(Workbench.Core.Properties.Resources.CardNotFound, Workbench.Core.Properties.Resources.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            throw em;
                        }
                        // Clean Up
                        proxProgrammer.CloseSecureSession();
                    }
                }
            }
            return strCardInfoMessage;
        }

        /// <summary>
        /// Same sequence as the MIFARE SAM test, using the Seos programmer; the result is the CSN
        /// in upper-case hex followed by a colon.
        /// </summary>
        public string SeosTestWithSAMEncoder(string strReader)
        {
            var strCardInfoMessage = string.Empty;
            using (IUniversalEncoderDispatcher ued = new GPDispatcher(strReader))
            {
                using (ArtemisSam arSam = ued.GetArtemisSam())
                {
                    using (SeosProgrammer seosProgrammer = new SeosProgrammer(arSam))
                    {
                        // Set Secure Channel Master Key which will help you in establishing Secured Communication with SAM
                        seosProgrammer.SecureChannelMasterKey = DEFAULT_SECURE_CHANNEL_KEY;
                        // Open Secure Channel to SAM
                        seosProgrammer.StartSecureSession();
                        // Use ScanForCard method to read the basic card information.
                        CardInfo cardInfo = null;
                        try
                        {
                            cardInfo = seosProgrammer.ScanFieldForCard();
                        }
                        catch (ArtemisMessageException em)
                        {
                            if (em.ErrorCode == ErrorCode.EnumType.ERROR_NO_CARD_IN_FIELD)
                                MessageBox.Show(Workbench.Core.Properties.Resources.CardNotFound, Workbench.Core.Properties.Resources.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            throw em;
                        }
                        finally
                        {
                            // Clean Up
                            seosProgrammer.CloseSecureSession();
                        }

                        String hex = Extenstions.ByteArrayToHexString(cardInfo.Cid).ToUpper();

                        // Only the CSN goes into the returned message.
                        strCardInfoMessage = String.Format("CSN: {0}:",
                            Extenstions.ByteArrayToHexString(cardInfo.Csn).ToUpper());

                    }
                }
            }
            return strCardInfoMessage;
        }

        /// <summary>
        /// Same sequence as the MIFARE SAM test, using the Picopass programmer; returns "CSN: "
        /// followed by the upper-case hex CSN.
        /// </summary>
        public string iClassTestWithSAMEncoder(string strReader)
        {
            string strCardInfoMessage = string.Empty;
            using (IUniversalEncoderDispatcher ued = new GPDispatcher(strReader))
            {
                using (ArtemisSam arSam = ued.GetArtemisSam())
                {
                    using (PicopassProgrammer picoproProgrammer = new PicopassProgrammer(arSam))
                    {
                        // Set Secure Channel Master Key which will help you in establishing Secured Communication with SAM
                        picoproProgrammer.SecureChannelMasterKey = DEFAULT_SECURE_CHANNEL_KEY;
                        // Open Secure Channel to SAM
                        picoproProgrammer.StartSecureSession();
                        // Use ScanForCard method to read the basic card information.
                        CardInfo cardInfo = null;
                        try
                        {
                            cardInfo = picoproProgrammer.ScanFieldForCard();
                        }
                        catch (ArtemisMessageException em)
                        {
                            if (em.ErrorCode == ErrorCode.EnumType.ERROR_NO_CARD_IN_FIELD)
                                MessageBox.Show(Workbench.Core.Properties.Resources.CardNotFound, Workbench.Core.Properties.Resources.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            throw em;
                        }
                        finally
                        {
                            // Clean Up
                            picoproProgrammer.CloseSecureSession();
                        }

                        strCardInfoMessage = String.Format("CSN: {0}", Extenstions.ByteArrayToHexString
                            (cardInfo.Csn).ToUpper());

                    } 
                }
            }
            return strCardInfoMessage;
        }

        /// <summary>
        /// Scans for a DESFire card through the SAM and returns its CSN, followed, when it can be
        /// read, by the card's version and size from GetCardDescription.
        /// </summary>
        public string DesFireTestWithSAMEncoder(string strReader)
        {
            string strCardInfoMessage = string.Empty;
            using (IUniversalEncoderDispatcher ued = new GPDispatcher(strReader))
            {
                using (ArtemisSam arSam = ued.GetArtemisSam())
                {
                    using (DESFireProgrammer desFireProgrammer = new DESFireProgrammer(arSam))
                    {
                        // Set Secure Channel Master Key which will help you in establishing Secured Communication with SAM
                        desFireProgrammer.SecureChannelMasterKey =
                            DEFAULT_SECURE_CHANNEL_KEY;
                        // Open Secure Channel to SAM
                        desFireProgrammer.StartSecureSession();

                        CardInfo cinInformation = null;
                        try
                        {
                            cinInformation = desFireProgrammer.ScanFieldForCard();
                        }
                        catch (ArtemisMessageException em)
                        {
                            if (em.ErrorCode == ErrorCode.EnumType.ERROR_NO_CARD_IN_FIELD)
                                MessageBox.Show(Workbench.Core.Properties.Resources.CardNotFound, Workbench.Core.Properties.Resources.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            throw em;
                        }

                        // The CSN line is built before the hardware query, so a failure in the
                        // query below still returns at least the CSN.
                        strCardInfoMessage = String.Format("CSN : {0}", Extenstions.ByteArrayToHexString
                            (cinInformation.Csn).ToUpper());
                        // Selecting application 0 comes before GetCardVersion; any exception from
                        // either is logged and swallowed, so hardware info is optional in the
                        // result.
                        try
                        {
                            // Read card Hardware Info
                            desFireProgrammer.SelectApp(0);
                            DESfireVersion ver = desFireProgrammer.GetCardVersion();
                            strCardInfoMessage += String.Format("{0}", GetCardDescription(ver.HardwareInfo));
                        }
                        catch (System.Exception)
                        {
                            logger.Info("Unable to read card Hardware Info");
                        }
                        desFireProgrammer.CloseSecureSession();
                    }
                }
            }
            return strCardInfoMessage;
        }

        /// <summary>
        /// Builds two extra lines, "Version : major.minor" and "Card Size : ", each starting on a
        /// new line; the size text comes only from the switch below.
        /// </summary>
        private string GetCardDescription(DESfireInfo desfireCardInfo)
        {
            // Get Card Info From Card Versio, Card Version & Card Size are the key factor.
            System.Text.StringBuilder sb = new StringBuilder();
            sb.Append(System.Environment.NewLine);
            sb.Append("Version : ");
            sb.Append(desfireCardInfo.MajorVersion.ToString() + "." + desfireCardInfo.MinorVersion.ToString());
            sb.Append(System.Environment.NewLine);
            sb.Append("Card Size : ");
            // Only storage sizes 0x1a, 0x18 and 0x16 map to " 8k", " 4k" and " 2k"; any other
            // value leaves "Card Size : " with nothing after it.
            switch (desfireCardInfo.StorageSize)
            {
                case 0x1a:
                    sb.Append(" 8k"); break;
                case 0x18:
                    sb.Append(" 4k"); break;
                case 0x16:
                    sb.Append(" 2k"); break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the PC/SC reader names known to the resource manager as an ArrayList of whatever
        /// ListReaders adds.
        /// </summary>
        public ArrayList getReaderList()
        {
            ArrayList list = new ArrayList();
            SmartCardResMgr mgr = new SmartCardResMgr();
            // A system-scope context is established before listing; the manager is disposed
            // afterwards in both the success and the caught-failure path.
            mgr.EstablishContext(SCardContextScope.System);
            try
            {
                mgr.ListReaders(list);
            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException is caught and logged; the list is then returned
                // with whatever entries were already added, possibly none.
                logger.TraceException("Error retrieving PC/SC reader list", e);
            }
            mgr.Dispose();
            return list;
        }

        /// <summary>
        /// Waits for a card on the reader, picks a test from its ATR and returns a result string.
        /// It returns empty after the Gem memory test, the TestComplete resource after the
        /// contactless or prox path, and SC_CardSpecificTestNotPerformed otherwise.
        /// </summary>
        public String PerformReadTest(string strReader)
        {
            string strCardInfoMessage = string.Empty;
            bool bSuccess = false;
            PCSCContactEncoder objContactEncoder = new PCSCContactEncoder();
            // Initialize returns the resource manager used below for the status wait; the encoder
            // itself is passed on to the card-specific tests.
            SmartCardResMgr objSCardRes = objContactEncoder.Initialize(strReader);
            SCStateInfo objStateInfo;

            // Both states start as Unaware, so GetStatusChange reports the reader's present state
            // and its ATR.
            objStateInfo = new SCStateInfo();
            objStateInfo.sReaderName = strReader;
            objStateInfo.nCurrentState = SCStates.Unaware;
            objStateInfo.nEventState = SCStates.Unaware;

            try
            {
                // Waits with a timeout of 1000; an exception here, such as when no card is
                // present, skips every branch and goes to the catch blocks.
                objSCardRes.GetStatusChange(1000, ref objStateInfo);

                // An ATR shorter than 4 bytes is treated as no usable card: the encoder is closed
                // and the method falls through to SC_CardSpecificTestNotPerformed.
                if (objStateInfo.vbATR.Length >= 4)
                {
                    // The patterns are compared with verifyPattern: the first at offset 0, the
                    // second at offset 7.
                    byte[] bytGemClubMemoPattern = { 0x3B, 0x02, 0x53 };
                    byte[] bytContactlessPattern = { 0xa0, 0x00, 0x00, 0x03, 0x06 };
                    // The checks run in a fixed order (Gem memory pattern, 20-byte contactless
                    // ATR, prox formats, unknown), so an ATR matching an earlier check never
                    // reaches the later ones.
                    if (verifyPattern(objStateInfo.vbATR, bytGemClubMemoPattern, 0))
                    {
                        //It may be a Gem memory card.
                        bSuccess=PerformGemClubMemoTest(objContactEncoder);
                        // The encoder is closed here, after the card test has used it, and the
                        // method returns empty whether the Gem test passed or failed.
                        objContactEncoder.Close();
                        return string.Empty;
                    }
                    else if (objStateInfo.vbATR.Length == 20 && verifyPattern(objStateInfo.vbATR, bytContactlessPattern, 7))
                    {
                        // The contactless path is taken only when the ATR is exactly 20 bytes and
                        // bytes 7 to 11 equal the five-byte pattern; the length check also keeps
                        // the reads at offsets up to 14 in range.
                        PerformContactlessTest(objStateInfo.vbATR, objContactEncoder);
                        objContactEncoder.Close();
                        return Workbench.Core.Properties.Resources.TestComplete;
                    }
                    else if (ParseProxATR(objStateInfo.vbATR, out strCardInfoMessage))
                    {
                        // strCardInfoMessage now holds the matched format name set by
                        // ParseProxATR.
                        UpdateStatusText("Card Format: " + strCardInfoMessage);
                        objContactEncoder.Close();
                        return Workbench.Core.Properties.Resources.TestComplete;
                    }
                    else
                    {
                        // For an unrecognised ATR the raw bytes are written out in hex so the card
                        // can still be identified by hand.
                        UpdateStatusText(Properties.Resources.SC_UnknownCardType);
                        UpdateStatusText(DumpHexString(objStateInfo.vbATR));
                        objContactEncoder.Close();
                        return Properties.Resources.SC_CardSpecificTestNotPerformed;
                    }
                }
                else
                {
                    // This branch reached only for short ATRs; it falls through to the final
                    // return.
                    objContactEncoder.Close();
                }
            }
            catch (InvalidOperationException)
            {
                // Both card-access exception types raise the same "no card" event, then close the
                // encoder and fall through to the final return.
                OnECardTestEvent(new ECardTestEventArgs(Properties.Resources.SC_NoCardDetected));
                objContactEncoder.Close();
            }
            catch (SmartCardException)
            {
                OnECardTestEvent(new ECardTestEventArgs(Properties.Resources.SC_NoCardDetected));
                objContactEncoder.Close();
            }
            catch (Exception e)
            {
                // Any other exception is written to the console, not to the status text, and also
                // ends with SC_CardSpecificTestNotPerformed.
                Console.WriteLine("{0} {1}", e.InnerException, e.Message);
                objContactEncoder.Close();
            }
            // Reached after every caught exception and after the short-ATR branch; all successful
            // paths return earlier.
            return Properties.Resources.SC_CardSpecificTestNotPerformed;
        }

        /// <summary>
        /// Returns true when bytTest, starting at nStart, equals every byte of bytPattern. A test
        /// buffer shorter than the pattern returns false without comparing anything.
        /// </summary>
        private bool verifyPattern(byte[] bytTest, byte[] bytPattern, int nStart)
        {
            bool bMatched = false;
            if (bytTest.Length >= bytPattern.Length)
            {
                bMatched = true;
                // Stops at the first mismatch; for example pattern {0x3B, 0x02, 0x53} at offset 0
                // against an ATR starting 0x3B 0x02 0x54 fails on the third byte.
                for (int i = 0; i < bytPattern.Length && bMatched; i++)
                {
                    if (bytTest[i + nStart] != bytPattern[i])
                    {
                        bMatched = false;
                    }
                }
            }
            return bMatched;
        }

        /// <summary>
        /// Formats each byte as "0x" and two upper-case hex digits followed by a space, so {0x3B,
        /// 0x02} gives "0x3B 0x02 " with a trailing space, and an empty array gives "".
        /// </summary>
        public string DumpHexString(byte[] bytBuf)
        {
            string sBuf = "";
            for (int i = 0; i < bytBuf.Length; i++)
            {
                sBuf += string.Format("0x{0:X2} ", bytBuf[i]);
            }
            return sBuf;

        }

        /// <summary>
        /// Writes a hex dump followed by an ASCII column to the status text and returns nothing.
        /// </summary>
        public void DumpHexAsciiString(byte[] bytBuf)
        {
            string sBuf = "";
            for (int i = 0; i < bytBuf.Length; i++)
            {
                sBuf += string.Format("0x{0:X2} ", bytBuf[i]);
            }
            sBuf += "  ";
            for (int i = 0; i < bytBuf.Length; i++)
            {
                // Only printable ASCII 0x20 to 0x7E is shown as a character; other bytes become
                // dots, so {0x41, 0x00} ends with "A.".
                if (bytBuf[i] >= 0x20 && bytBuf[i] <= 0x7E)
                    sBuf += string.Format("{0}", (char)bytBuf[i]);
                else
                    sBuf += ".";
            }
            UpdateStatusText(sBuf);
        }

        /// <summary>
        /// All progress reporting in this class goes through here, and it does nothing when no
        /// SmartCard was supplied.
        /// </summary>
        public void UpdateStatusText(string strStatus)
        {
            if (smartCard != null)
                smartCard.OnResponseReceived(strStatus);
        }

        /// <summary>
        /// Unlocks a Gem memory card with secret code 0, then writes, reads back and compares two
        /// different 4-byte patterns in block 0x11. Each step runs only if the previous one
        /// succeeded, and any failure reports SC_Failed and the encoder's last command status.
        /// </summary>
        public bool PerformGemClubMemoTest(ContactEncoder objContactEncoder)
        {
            bool bRet = false;
            GemClubMemoCard gemclubMemoCard = new GemClubMemoCard();
            gemclubMemoCard.InitializeContactEncoder(objContactEncoder);

            byte[] bytCode = { 0xaa, 0xaa, 0xaa, 0xaa };
            byte[] bytTest1 = { 0x11, 0x22, 0x33, 0x44 };
            byte[] bytTest2 = { 0x44, 0x33, 0x22, 0x11 };
            byte[] bytBuf;
            string strSuccess = Properties.Resources.SC_Succeeded;
            string strVerifyingPattern = Properties.Resources.SC_VerifyingPattern;
            string strReadingBlock = Properties.Resources.SC_AttemptingtoReadBlock;
            string strWritingPattern = Properties.Resources.SC_AttemptingToWritePattern;
            // Both patterns go to this same block, so the test overwrites whatever data block 0x11
            // held before.
            int nBlockNo = 0x11;

            UpdateStatusText(Properties.Resources.SC_AbouttoVerifySecretCode);
            // Nothing is written unless the secret code is accepted, so a wrong code ends the test
            // with the failure report below.
            if (gemclubMemoCard.Verify(GemClubMemoCard.CardSecretCode.CardSecretCode0, bytCode))
            {
                UpdateStatusText(strSuccess);

                UpdateStatusText(string.Format(strWritingPattern, 1, nBlockNo, bytTest1[0], bytTest1[1], bytTest1[2], bytTest1[3]));
                if (gemclubMemoCard.Update(nBlockNo, bytTest1))
                {
                    UpdateStatusText(strSuccess);

                    UpdateStatusText(string.Format(strReadingBlock, nBlockNo));
                    if (gemclubMemoCard.Read(nBlockNo, out bytBuf))
                    {
                        UpdateStatusText(strSuccess);
                        UpdateStatusText(strVerifyingPattern);
                        if (verifyPattern(bytBuf, bytTest1, 0))
                        {
                            UpdateStatusText(strSuccess);
                            // The second pattern is the first one reversed, so a matching second
                            // read cannot be left over from the first write.
                            UpdateStatusText(string.Format(strWritingPattern, 2, nBlockNo, bytTest2[0], bytTest2[1], bytTest2[2], bytTest2[3]));
                            if (gemclubMemoCard.Update(nBlockNo, bytTest2))
                            {
                                UpdateStatusText(strSuccess);

                                UpdateStatusText(string.Format(strReadingBlock, nBlockNo));
                                if (gemclubMemoCard.Read(nBlockNo, out bytBuf))
                                {
                                    UpdateStatusText(strSuccess);
                                    UpdateStatusText(strVerifyingPattern);
                                    if (verifyPattern(bytBuf, bytTest2, 0))
                                    {
                                        UpdateStatusText(strSuccess);
                                        UpdateStatusText(Properties.Resources.SC_OverallTestSucceeded);
                                        bRet = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // bRet is set only at the innermost success, so any failed step, at any depth, ends
            // here with the failure report.
            if (!bRet)
            {
                UpdateStatusText(Properties.Resources.SC_Failed);
                UpdateStatusText(objContactEncoder.GetLastCommandStatusString());
            }

            return bRet;
        }

        /// <summary>
        /// Decodes a 20-byte contactless ATR: byte 12 selects the transmission standard, and bytes
        /// 13 and 14 form a card-name code that may start a MIFARE or iClass read/write test. It
        /// always returns true; the result of any sub-test is only reported as status text.
        /// </summary>
        public bool PerformContactlessTest(byte[] bytATR, ContactEncoder objContactEncoder)
        {
            bool bRetValue = true;
            UpdateStatusText(Workbench.Core.Properties.Resources.ContactlessStorageCardDetected);
            UpdateStatusText(DumpHexString(bytATR));
            string strReaderA = "ISO 14443 {0}, part {1}";
            string strReaderJ = "ISO 15693, part {0}";
            string strReaderG = "Contact (7816-10) {0}";
            UpdateStatusText(string.Format(Properties.Resources.SC_StandardByte, bytATR[12]));
            // Standard bytes with no case here, including 0x04, 0x08 and anything above 0x10, are
            // reported as RFU.
            switch (bytATR[12])
            {
                case 0x01:
                    UpdateStatusText(string.Format(strReaderA, "A", "1"));
                    break;
                case 0x02:
                    UpdateStatusText(string.Format(strReaderA, "A", "2"));
                    break;
                case 0x03:
                    UpdateStatusText(string.Format(strReaderA, "A", "3"));
                    break;
                case 0x05:
                    UpdateStatusText(string.Format(strReaderA, "B", "1"));
                    break;
                case 0x06:
                    UpdateStatusText(string.Format(strReaderA, "B", "2"));
                    break;
                case 0x07:
                    UpdateStatusText(string.Format(strReaderA, "B", "3"));
                    break;
                case 0x09:
                    UpdateStatusText(string.Format(strReaderJ, "1"));
                    break;
                case 0x0a:
                    UpdateStatusText(string.Format(strReaderJ, "2"));
                    break;
                case 0x0b:
                    UpdateStatusText(string.Format(strReaderJ, "3"));
                    break;
                case 0x0c:
                    UpdateStatusText(string.Format(strReaderJ, "4"));
                    break;
                case 0x0d:
                    UpdateStatusText(string.Format(strReaderG, "I2C"));
                    break;
                case 0x0e:
                    UpdateStatusText(string.Format(strReaderG, "Extended I2C"));
                    break;
                case 0x0f:
                    UpdateStatusText(string.Format(strReaderG, "2WBP"));
                    break;
                case 0x10:
                    UpdateStatusText(string.Format(strReaderG, "3WBP"));
                    break;
                default:
                    UpdateStatusText("RFU(Reserved for Future Use)");
                    break;
            }
            UpdateStatusText(string.Format(Properties.Resources.SC_CardNameIdentifier, bytATR[13], bytATR[14]));
            // Combines the two name bytes big-endian; for example bytes 0x00 and 0x17 give 0x0017,
            // which selects PicoPass 2K and later the iClass test.
            int nCardInfo = (bytATR[13] << 8) + bytATR[14];
            bool bMifare = false; //Mifare card.
            bool bPico = false;
            switch (nCardInfo)
            {
                case 0x0001:
                    UpdateStatusText("Mifare Standard 1K");
                    bMifare = true;
                    break;
                case 0x0002:
                    UpdateStatusText("Mifare Standard 4K");
                    bMifare = true;
                    break;
                case 0x0003:
                    UpdateStatusText("Mifare Ultra light");
                    bMifare = true;
                    break;
                case 0x0037:
                    UpdateStatusText("Mifare Plus S");
                    bMifare = true;
                    break;
                case 0x0004:
                    UpdateStatusText("SLE55R_XXXX");
                    break;
                case 0x0006:
                    UpdateStatusText("SR176");
                    break;
                case 0x0007:
                    UpdateStatusText("SRI X4K");
                    break;
                case 0x0008:
                    UpdateStatusText("AT88RF020");
                    break;
                case 0x0009:
                    UpdateStatusText("AT88SC0204CRF");
                    break;
                case 0x000a:
                    UpdateStatusText("AT88SC0808CRF");
                    break;
                case 0x000b:
                    UpdateStatusText("AT88SC1616CRF");
                    break;
                case 0x000c:
                    UpdateStatusText("AT88SC3216CRF");
                    break;
                case 0x000d:
                    UpdateStatusText("AT88SC6416CRF");
                    break;
                case 0x000e:
                    UpdateStatusText("SRF55V10P");
                    break;
                case 0x000f:
                    UpdateStatusText("SRF55V02P");
                    break;
                case 0x0010:
                    UpdateStatusText("SRF55V10S");
                    break;
                case 0x0011:
                    UpdateStatusText("SRF55V02S");
                    break;
                case 0x0012:
                    UpdateStatusText("TAG_IT");
                    break;
                case 0x0013:
                    UpdateStatusText("LRI512");
                    break;
                case 0x0014:
                    UpdateStatusText("ICODESLI");
                    break;
                case 0x0015:
                    UpdateStatusText("TEMPSENS");
                    break;
                case 0x0016:
                    UpdateStatusText("I.CODE1");
                    // I.CODE1 has no separate test routine: the UID is read and shown here, then 8
                    // bytes from address 1 are read into the same buffer, and those bytes are not
                    // shown.
                    MIFARE1430Card mifare1430Card = new MIFARE1430Card();
                    mifare1430Card.InitializeEncoder(objContactEncoder);
                    byte[] bytUID;
                    string strAction = "About to Get the UID of I.CODE1";
                    UpdateStatusText(strAction);
                    mifare1430Card.GetUID(out bytUID);
                    UpdateStatusText(DumpHexString(bytUID));
                    mifare1430Card.ReadBinary(1, 8, out bytUID);
                    break;
                case 0x0017:
                    UpdateStatusText("(iClass)PicoPass 2K");
                    bPico = true;
                    break;
                case 0x0018:
                    UpdateStatusText("(iClass)PicoPass 2KS");
                    bPico = true;
                    break;
                case 0x0019:
                    UpdateStatusText("(iClass)PicoPass 16K");
                    bPico = true;
                    break;
                case 0x001a:
                    UpdateStatusText("(iClass)PicoPass 16Ks");
                    bPico = true;
                    break;
                case 0x001b:
                    UpdateStatusText("(iClass)PicoPass 16K(8x2)");
                    bPico = true;
                    break;
                case 0x001c:
                    UpdateStatusText("(iClass)PicoPass 16KS(8x2)");
                    bPico = true;
                    break;
                case 0x001d:
                    UpdateStatusText("(iClass)PicoPass 32KS(16+16)");
                    bPico = true;
                    break;
                case 0x001e:
                    UpdateStatusText("(iClass)PicoPass 32KS(16+8x2)");
                    bPico = true;
                    break;
                case 0x001f:
                    UpdateStatusText("(iClass)PicoPass 32KS(8x2+16)");
                    bPico = true;
                    break;
                case 0x0020:
                    UpdateStatusText("(iClass)PicoPass 32KS(8x2+8x2)");
                    bPico = true;
                    break;
                default:
                    UpdateStatusText(Properties.Resources.Unknown);
                    break;
            }

            // At most one follow-up test runs; card types that set neither flag only report that
            // no card-specific test was performed.
            if (bMifare)
            {
                PerformMIFARETest(objContactEncoder);
            }
            else if (bPico)
            {
                PerformiClassTest(objContactEncoder);
            }
            else
            {
                UpdateStatusText(Properties.Resources.SC_CardSpecificTestNotPerformed);
            }
            return bRetValue;
        }

        /// <summary>
        /// Reads the iClass UID, authenticates, then writes, reads back and compares two 8-byte
        /// patterns at address 6. Only the write/read/verify chain decides the result; a failure
        /// anywhere in it reports SC_Failed and the last command status.
        /// </summary>
        public bool PerformiClassTest(ContactEncoder objContactEncoder)
        {
            iClassCard iClassCard = new iClassCard();
            iClassCard.InitializeEncoder(objContactEncoder);

            byte[] bytTest1 = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77 };
            byte[] bytTest2 = { 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0x00 };
            byte[] bytBuf;
            bool bRet = false;

            string strAction = Properties.Resources.AboutToGetUID;
            UpdateStatusText(strAction);
            // The return value of GetUID is not checked; bytBuf is dumped and then reused as the
            // read buffer below.
            iClassCard.GetUID(out bytBuf);
            UpdateStatusText(DumpHexString(bytBuf));

            strAction = Properties.Resources.AboutToAuthenticate;
            UpdateStatusText(strAction);
            iClassCard.Authenticate(false, 0x33); //Authenticate with debit credential.
            strAction = Properties.Resources.AboutToWritePattern1;
            UpdateStatusText(strAction);
            // Both patterns are written to this one address, so its earlier contents are
            // overwritten.
            int nAddress = 6;
            if (iClassCard.UpdateBinary(nAddress, bytTest1))
            {
                strAction = Properties.Resources.AboutToReadPattern1;
                UpdateStatusText(strAction);
                // The read length is the pattern length, 8 bytes, which is exactly what
                // verifyPattern needs to compare.
                if (iClassCard.ReadBinary(nAddress, (byte)bytTest1.Length, out bytBuf))
                {
                    strAction = Properties.Resources.AboutToVerifyPattern1;
                    UpdateStatusText(strAction);
                    if (verifyPattern(bytBuf, bytTest1, 0))
                    {
                        strAction = Properties.Resources.AboutToWritePattern2;
                        UpdateStatusText(strAction);
                        if (iClassCard.UpdateBinary(nAddress, bytTest2))
                        {
                            strAction = Properties.Resources.AboutToReadPattern2;
                            UpdateStatusText(strAction);
                            // Uses bytTest1.Length for the second read as well; both patterns are
                            // 8 bytes long, so the length is the same.
                            if (iClassCard.ReadBinary(nAddress, (byte)bytTest1.Length, out bytBuf))
                            {
                                strAction = Properties.Resources.AboutToVerifyPattern2;
                                UpdateStatusText(strAction);

                                if (verifyPattern(bytBuf, bytTest2, 0))
                                {
                                    strAction = Properties.Resources.Succeeded;
                                    UpdateStatusText(strAction);
                                    bRet = true;
                                }
                            }
                        }
                    }
                }
            }
            if (!bRet)
            {
                UpdateStatusText(Properties.Resources.SC_Failed);
                UpdateStatusText(objContactEncoder.GetLastCommandStatusString());
            }

            return bRet;
        }

        /// <summary>
        /// Reads the MIFARE UID, loads a key and authenticates block 1 (trying key B if key A
        /// fails), then writes, reads back and compares two 16-byte patterns in block 1. Every step
        /// depends on the one before it.
        /// </summary>
        public bool PerformMIFARETest(ContactEncoder objContactEncoder)
        {
            bool bRet = false;
            MIFARE1430Card MifareCard = new MIFARE1430Card();
            MifareCard.InitializeEncoder(objContactEncoder);
            byte[] bytUID;
            byte[] bytTest1 = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff };
            byte[] bytTest2 = { 0xff, 0xee, 0xdd, 0xcc, 0xbb, 0xaa, 0x99, 0x88, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0x00 };
            byte[] bytBuf;

            string strAction = Properties.Resources.AboutToGetUID;
            UpdateStatusText(strAction);
            // If the UID cannot be read, nothing else is attempted and the failure report below
            // runs.
            if (MifareCard.GetUID(out bytUID))
            {
                UpdateStatusText(Properties.Resources.MifareUID);
                UpdateStatusText(DumpHexString(bytUID));

                byte[] bytKeyA = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff }; //Setting Keys Key Index 0 .... Defalt KeyA
                byte[] bytKeyB = { 0xa0, 0xa1, 0xa2, 0xa3, 0xa4, 0xa5 }; //Setting Keys Key Index 1 .... Defalt KeyB
                strAction = Properties.Resources.LoadDefaultKey1;
                UpdateStatusText(strAction);
                bool bKeyLoadAndAuthenticated = false;
                // Key A is tried first; key B is loaded only when loading key A succeeds and
                // authentication with it then fails.
                if (MifareCard.LoadKeys(true, true, false, 0, 0, bytKeyA))  //Setting KeyA for authenticaton at sector 0x1
                {
                    strAction = Properties.Resources.AuthenticateDefaultKey1;
                    UpdateStatusText(strAction);
                    // The same Authenticate(1, true, 0) call is used for both keys; only the key
                    // loaded before it differs.
                    if (MifareCard.Authenticate(1, true, 0))
                    {
                        bKeyLoadAndAuthenticated = true;
                    }
                    else
                    {
                        strAction = Properties.Resources.LoadDefaultKey2;
                        UpdateStatusText(strAction);
                        if (MifareCard.LoadKeys(true, true, true, 0, 0, bytKeyB)) //Setting KeyB for authenticaton at sector 0x1
                        {
                            strAction = Properties.Resources.AuthenticateDefaultKey2;
                            UpdateStatusText(strAction);
                            if (MifareCard.Authenticate(1, true, 0))
                            {
                                bKeyLoadAndAuthenticated = true;
                            }
                        }
                    }
                }

                // Writing starts only if one of the two key attempts authenticated; otherwise bRet
                // stays false.
                if(bKeyLoadAndAuthenticated)
                {
                    strAction = Properties.Resources.AboutToWritePattern1;
                    UpdateStatusText(strAction);
                    if (MifareCard.UpdateBinary(1, bytTest1))
                    {
                        strAction = Properties.Resources.AboutToReadPattern1;
                        UpdateStatusText(strAction);
                        // Reads back 16 bytes, the full length of each pattern, so verifyPattern
                        // compares the whole block that was written.
                        if (MifareCard.ReadBinary(1, 16, out bytBuf))
                        {
                            strAction = Properties.Resources.AboutToVerifyPattern1;
                            UpdateStatusText(strAction);
                            if (verifyPattern(bytBuf, bytTest1, 0))
                            {
                                strAction = Properties.Resources.AboutToWritePattern2;
                                UpdateStatusText(strAction);
                                if (MifareCard.UpdateBinary(1, bytTest2))
                                {
                                    strAction = Properties.Resources.AboutToReadPattern2;
                                    UpdateStatusText(strAction);
                                    if (MifareCard.ReadBinary(1, 16, out bytBuf))
                                    {
                                        strAction = Properties.Resources.AboutToVerifyPattern2;
                                        UpdateStatusText(strAction);
                                        if (verifyPattern(bytBuf, bytTest2, 0))
                                        {
                                            strAction = Properties.Resources.Succeeded;
                                            UpdateStatusText(strAction);
                                            bRet = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached on every path; the last command status shows which encoder call failed.
            if (!bRet)
            {
                UpdateStatusText(Properties.Resources.SC_Failed);
                UpdateStatusText(objContactEncoder.GetLastCommandStatusString());
            }
            return bRet;
        }
    }
}
