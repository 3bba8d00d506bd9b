/*
 * Represents one card printer and keeps its state up to date: connection, card count, installed
 * modules, supplies, sensors and advanced settings. It fills that state by polling
 * PrinterManager.Instance and PrinterHelper. UpdatePrinter is the main refresh path. It probes the
 * card count through LoadCardCount to choose Online, Unknown or Offline, then loads components and
 * supplies, with supplies cached for five minutes. CheckConnection runs the same probe on a
 * background task with a timeout. Most replies are "Name=value;" strings, parsed with regular
 * expressions into component objects or setting lists. Results reach listeners through static
 * events and PrinterManager callbacks.
 */
namespace Workbench.Core.Printers {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.Remoting.Metadata.W3cXsd2001;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Encoders;
    using Enums;
    using Fargo.PrinterSDK;
    using NLog;
    using Properties;
    using System.Xml.Serialization;

    /// <summary>
    /// Fields marked NonSerialized are left out of binary serialization, while XmlIgnore keeps the
    /// runtime-only properties out of XML output.
    /// </summary>
    [Serializable]
    public class Printer : IWorkbenchPrinter {

        /// <summary>
        /// EraseCards stores the requested count here just before it passes this printer to the
        /// erase test's Run.
        /// </summary>
        public int NumberOfCardsToErase { get; set; }

        #region Delegates

        /// <summary>
        /// Signature for AdvancedSettingsLoaded; the PrinterEventArgs carry the printer, a success
        /// flag and the elapsed load time.
        /// </summary>
        public delegate void AdvancedSettingsLoadedEventHandler(object sender, PrinterEventArgs e);

        /// <summary>
        /// Signature for SensorsLoaded, with the same argument shape as the advanced settings
        /// event.
        /// </summary>
        public delegate void SensorsLoadedEventHandler(object sender, PrinterEventArgs e);

        /// <summary>
        /// Signature for UtilityCommandResultReturned; here the PrinterEventArgs carry the command
        /// reply text in Result.
        /// </summary>
        public delegate void UtilityCommandResultReturnedEventHandler(object sender, PrinterEventArgs e);
        #endregion

        #region Events

        /// <summary>
        /// Static, so one subscription hears every printer; handlers tell printers apart by
        /// e.Printer. LoadAdvancedSettings raises it after each load, with Success false when
        /// parsing or reading fails.
        /// </summary>
        public static event AdvancedSettingsLoadedEventHandler AdvancedSettingsLoaded;

        /// <summary>
        /// Static and shared by all printers. LoadSensors raises it only when it really queries the
        /// printer, not when the cached values are still fresh.
        /// </summary>
        public static event SensorsLoadedEventHandler SensorsLoaded;

        /// <summary>
        /// Raised from a background task started by ExecuteUtilityCommand, with a null sender, so
        /// handlers run off the calling thread.
        /// </summary>
        public static event UtilityCommandResultReturnedEventHandler UtilityCommandResultReturned;

        #endregion

        #region Fields

        /// <summary>
        /// One NLog logger for the class; most calls are Trace or Debug level and carry the
        /// printer's InstalledName.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Working list of advanced settings. LoadAdvancedSettings fills it, callers edit its
        /// values, and SetAdvancedSettings compares it against currentSettings.
        /// </summary>
        [NonSerialized]
        private List<Components.AdvancedSetting> advancedSettings;

        /// <summary>
        /// Snapshot copy taken at the end of each successful LoadAdvancedSettings; it is the
        /// baseline that decides which edits SetAdvancedSettings sends.
        /// </summary>
        [NonSerialized]
        private List<Components.AdvancedSetting> currentSettings;

        /// <summary>
        /// Sensor list keyed by name, grown and updated in place by LoadSensors.
        /// </summary>
        [NonSerialized]
        private List<Components.Sensor> sensors;

        /// <summary>
        /// Model definition used directly by EraseCards and GetLCDImage. Being NonSerialized, it is
        /// null after binary deserialization until it is set again.
        /// </summary>
        [NonSerialized]
        private Model model;

        /// <summary>
        /// Only Online and NetworkOnline count as connected; Unknown and Offline both read as
        /// disconnected.
        /// </summary>
        [XmlIgnore]
        public bool Connected => ConnectionState == PrinterConnectionState.Online || ConnectionState == PrinterConnectionState.NetworkOnline;

        //the internal name of the printer shown to the end user
        [XmlElement("Name")]
        public string InstalledName { get; set; }

        //the actual printer share name on the network
        [XmlIgnore]
        public string NetworkName { get; set; }

        /// <summary>
        /// Filled by LoadCardCount, whose success is also what UpdatePrinter and CheckConnection
        /// use as proof that the printer answers.
        /// </summary>
        public int CardCount { get; set; }

        /// <summary>
        /// LoadSupplies fetches this only while it is null or empty, so it is read from the printer
        /// once per instance.
        /// </summary>
        public string SerialNumber { get; set; }

        public string DriverVersion { get; set; }

        /// <summary>
        /// Created in the constructor with a back reference to this printer. Its UpdateInProgress
        /// and CheckFirmwareUpdateCompleteTime hold off UpdatePrinter during a firmware upgrade.
        /// </summary>
        public Components.Firmware Firmware { get; set; }

        /// <summary>
        /// Starts at DateTime.MinValue, so the first LoadSupplies call always falls outside the
        /// cache window and loads.
        /// </summary>
        [XmlIgnore]
        public DateTime LastSupplyUpdate { get; set; }

        /// <summary>
        /// Starts at DateTime.MinValue, so the first LoadSensors call always queries the printer.
        /// </summary>
        [XmlIgnore]
        public DateTime LastSensorUpdate { get; set; }

        /// <summary>
        /// Written by UpdatePrinter and CheckConnection: Online on a successful probe, Unknown
        /// during the grace period after a failure, and Offline otherwise.
        /// </summary>
        public PrinterConnectionState ConnectionState { get; set; }

        /// <summary>
        /// DateTime.MinValue means the printer never answered. UpdatePrinter treats that like being
        /// past the 5-minute grace period and goes straight to Offline.
        /// </summary>
        public DateTime LastSuccessfulConnection { get; set; }

        /// <summary>
        /// While true, UpdatePrinter skips this printer unless it is called with force.
        /// </summary>
        [XmlIgnore]
        public bool SelectedWorkbenchPrinter { get; set; }

        //use to handle connections that were successfull and then lost
        public bool WasConnected { get; set; }

        /// <summary>
        /// Set by CheckConnection for its whole run and by LoadCardCount for the length of one
        /// read; each clears it when it finishes. CheckConnection will not start while it is set,
        /// and UpdatePrinter then reuses Connected instead of probing again.
        /// </summary>
        private bool connectionCheckInProgress = false;
        [XmlIgnore]
        public bool ConnectionCheckInProgress {
            get { return connectionCheckInProgress; }
            set { connectionCheckInProgress = value; }
        }

        /// <summary>
        /// Cleared by UpdatePrinter whenever a probe succeeds.
        /// </summary>
        [XmlIgnore]
        public bool InformedOfDiscconnect { get; set; }

        [XmlIgnore]
        public bool Shared { get; set; }

        [XmlIgnore]
        public bool FromWBService { get; set; }

        /// <summary>
        /// Reentrancy flag for UpdatePrinter. It also makes CheckConnection return at once while an
        /// update runs.
        /// </summary>
        [XmlIgnore]
        public bool Updating { get; set; }

        /// <summary>
        /// UpdatePrinter calls LoadComponents whenever this is false or the update is forced.
        /// </summary>
        [XmlIgnore]
        public bool ComponentsLoaded { get; set; }

        public Components.Laminator Laminator { get; set; }

        public Components.Ribbon Ribbon { get; set; }

        public Components.Film Film { get; set; }

        /// <summary>
        /// Chosen in the constructor from the port name of the installed printer.
        /// </summary>
        public PrinterConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Most methods dereference Model (IsLegacy, ModelType, PanelStyle), so it must be set
        /// before they are called. LoadAdvancedSettings is the exception: there a null Model lands
        /// in its catch.
        /// </summary>
        [XmlIgnore]
        public Model Model {
            get { return model; }
            set { model = value; }
        }

        [XmlIgnore]
        public Password Password { get; set; }

        /// <summary>
        /// Milliseconds. LoadSensors and LoadSupplies use twice this value as the window in which
        /// they log that cached data is still valid.
        /// </summary>
        [XmlIgnore]
        public int PrinterUpdateInterval {
            get { return printerUpdateInterval; }
            set { printerUpdateInterval = value; }
        }

        [XmlIgnore]
        public string COMSDKVersion { get; set; }

        //this setting stores a string with the current advanced settings of the printer
        //CardFeedEnabled=0,0,1,0;EncPinSelected=9,0,10,0;
        [XmlIgnore]
        public string CurrentEEPROMSettings { get; set; }

        //this setting stores a string with the default advanced settings of the printer
        [XmlIgnore]
        public string DefaultEEPROMSettings { get; set; }

        /// <summary>
        /// Same list as the sensors field; it stays null until the first LoadSensors call that gets
        /// a non-empty reply.
        /// </summary>
        public List<Components.Sensor> Sensors {
            get { return sensors; }
            set { sensors = value; }
        }

        /// <summary>
        /// Same list as advancedSettings; LoadAdvancedSettings creates it on first use.
        /// </summary>
        public List<Components.AdvancedSetting> AdvancedSettings {
            get { return advancedSettings; }
            set { advancedSettings = value; }
        }

        /// <summary>
        /// Snapshot list rebuilt by LoadAdvancedSettings. Callers should edit AdvancedSettings
        /// instead, or SetAdvancedSettings will see no difference.
        /// </summary>
        [XmlIgnore]
        public List<Components.AdvancedSetting> CurrentSettings {
            get { return currentSettings; }
            set { currentSettings = value; }
        }

        /// <summary>
        /// This and the other Has flags below are set by LoadComponents. On non-legacy models they
        /// are only ever set to true there, never back to false.
        /// </summary>
        public bool HasFlipper { get; set; }

        public bool HasLamination { get; set; }

        public bool HasMagneticEncoding { get; set; }

        public bool HasSmartCard { get; set; }

        public bool HasMifare { get; set; }

        public bool HasProx { get; set; }

        public bool HasiClass { get; set; }

        /// <summary>
        /// Set from the print head report on legacy models and from the "600DPIHead" key on others.
        /// </summary>
        public bool Has600DPIHeader { get; set; }

        [XmlIgnore]
        public string LCDInfo { get; set; }

        [XmlIgnore]
        public string SDKVersion { get; set; }

        /// <summary>
        /// Minutes that an unforced UpdatePrinter passes to LoadSupplies; being static, all
        /// printers share it.
        /// </summary>
        private static int supplyUpdateMinuteInterval = 5;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Passes null as the name, so InstalledName stays unset and the port lookup in the main
        /// constructor runs with a null name.
        /// </summary>
        public Printer() : this(null) { }
        /// <summary>
        /// Sets starting connection state, creates the Password and Firmware helpers that hold a
        /// back reference, and picks the connection type from the printer's port.
        /// </summary>
        public Printer(string UserPrinterName) {
            // Field initializers run before the constructor body, so this holds the 10000 ms
            // default declared with printerUpdateInterval.
            PrinterUpdateInterval = printerUpdateInterval;

            // MinValue is the "never connected" marker tested by UpdatePrinter.
            LastSuccessfulConnection = DateTime.MinValue;

            ConnectionState = PrinterConnectionState.Unknown;

            WasConnected = false;

            // An empty or null name leaves InstalledName untouched.
            if (!string.IsNullOrEmpty(UserPrinterName)) {
                InstalledName = UserPrinterName;
            }

            Password = new Password(this);

            Firmware = new Components.Firmware(this);

            // The port name is lower-cased before the test, so "USB001" gives USB; any port
            // without "usb" in it, such as a network port, is taken as Ethernet.
            if (PrinterHelper.GetPrinter(UserPrinterName).pPortName.ToLower().Contains("usb"))
                ConnectionType = PrinterConnectionType.USB;
            else
                ConnectionType = PrinterConnectionType.Ethernet;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Default update interval in milliseconds, read through PrinterUpdateInterval.
        /// </summary>
        private int printerUpdateInterval = 10000;

        /// <summary>
        /// sensorUpdateInterval is in minutes. Within that window nothing is queried, and the
        /// sensor event is not raised. Example with the default 10000 ms update interval: the
        /// "valid until" trace is written only during the first 20 seconds after a load, not on
        /// every later poll.
        /// </summary>
        public void LoadSensors(int sensorUpdateInterval) {
            // Runs on every call, before the cache check, so resources are initialized even when
            // the cached data is reused.
            PrinterManager.Instance.InitializeResources();
            if ((DateTime.Now - LastSensorUpdate).TotalMinutes < sensorUpdateInterval) {
                if ((DateTime.Now - LastSensorUpdate).TotalSeconds * 1000 < (2 * PrinterUpdateInterval)) {
                    // The time shown adds one minute to the interval.
                    logger.Trace("{0} - Sensor information valid until {1}", InstalledName, LastSensorUpdate.AddMinutes(sensorUpdateInterval + 1).ToShortTimeString());
                }
            }
            else {
                var sw = new Stopwatch();
                sw.Start();
                try {
                    logger.Trace("{0} - Loading sensors", InstalledName);
                    // The reply is a run of "Name=digits;" pairs.
                    var sensorInfo = PrinterManager.Instance.GetPrinterData(this, "SensorStatus");

                    // An empty reply leaves LastSensorUpdate unchanged and raises no event, so the
                    // next call queries the printer again.
                    if (string.IsNullOrEmpty(sensorInfo)) {
                        return;
                    }

                    // Group 1 is the name (word characters, possibly empty) and group 2 the
                    // digits; "A=5;B=12;" yields two sensors with values 5 and 12.
                    var regEx = new Regex("(\\w*)=(\\d+);");
                    if (Sensors == null) {
                        Sensors = new List<Components.Sensor>();
                    }
                    // Sensors are matched by exact name. Existing ones are updated in place and
                    // new names appended; a sensor missing from a reply keeps its old value and
                    // stays in the list.
                    foreach (Match m in regEx.Matches(sensorInfo)) {
                        var name = m.Groups[1].Value;
                        // A pair with an empty number such as "X=;" does not match the pattern,
                        // so that sensor keeps its old value.
                        var val = Convert.ToInt64(m.Groups[2].Value);
                        var sensor = Sensors.FirstOrDefault(s => s.Name == name);
                        if (sensor == null) {
                            Sensors.Add(new Components.Sensor(name, val));
                        }
                        else {
                            sensor.Value = val;
                        }
                    }

                    sw.Stop();
                    logger.Trace("{0} - Loading sensors finished after {1}.", InstalledName, sw.Elapsed);
                    // The timestamp is written only after the whole reply parsed, so a failed load
                    // is retried on the next call.
                    LastSensorUpdate = DateTime.Now;

                    SensorsLoaded?.Invoke(this, new PrinterEventArgs() { Printer = this, Success = true, UpdateDuration = sw.Elapsed });
                }
                catch (ArgumentNullException ex) {
                    // The success path already stopped the stopwatch, but an exception may come
                    // before that.
                    if (sw.IsRunning) {
                        sw.Stop();
                    }
                    SensorsLoaded?.Invoke(this, new PrinterEventArgs() { Printer = this, Success = false, UpdateDuration = sw.Elapsed });
                    logger.DebugException(string.Format("{0} - Loading sensors ERROR after {1}.", InstalledName, sw.Elapsed), ex);
                }
            }
        }

        /// <summary>
        /// Reads current and default settings strings, merges them by name into AdvancedSettings,
        /// raises AdvancedSettingsLoaded, then rebuilds the CurrentSettings snapshot. Any exception
        /// raises the event with Success false, and AdvancedSettings may then be partly updated.
        /// </summary>
        public void LoadAdvancedSettings() {
            var sw = new Stopwatch();
            sw.Start();
            try {
                string strCurrentEEPROMSettings;
                string strDefaultEEPROMSettings;
                // Legacy models expose both strings as PrinterInfo properties; others return them
                // through GetPrinterData under the keys "CurrentSettings" and "DefaultSettings".
                if (this.Model.IsLegacy()) {
                    PrinterInfo prnInfo = PrinterManager.Instance.GetPrinterInfo(this);
                    strCurrentEEPROMSettings = prnInfo.CurrentEEPROMSettings;
                    strDefaultEEPROMSettings = prnInfo.DefaultEEPROMSettings;
                }
                else {
                    strCurrentEEPROMSettings = PrinterManager.Instance.GetPrinterData(this, "CurrentSettings");
                    strDefaultEEPROMSettings = PrinterManager.Instance.GetPrinterData(this, "DefaultSettings");
                }

                // The name group allows word characters, hyphens, asterisks and spaces, followed
                // by four comma-separated numbers, each with optional leading minus signs.
                // "CardFeedEnabled=0,0,1,0;" gives name CardFeedEnabled, value 0, minimum 0,
                // maximum 1 and level 0. An empty number slot still matches, but Convert.ToInt32
                // then throws, which ends in the failure event.
                var regEx = new Regex("([\\w-*\\s\\w-*]*)=(-*\\d*),(-*\\d*),(-*\\d*),(-*\\d*);");

                if (AdvancedSettings == null) {
                    AdvancedSettings = new List<Components.AdvancedSetting>();
                }

                // Settings are matched by exact, case-sensitive name and updated in place, so
                // references callers hold stay valid across reloads.
                foreach (Match m in regEx.Matches(strCurrentEEPROMSettings)) {

                    var name = m.Groups[1].Value;
                    var value = Convert.ToInt32(m.Groups[2].Value);
                    var minimum = Convert.ToInt32(m.Groups[3].Value);
                    var maximum = Convert.ToInt32(m.Groups[4].Value);
                    var level = Convert.ToInt32(m.Groups[5].Value);
                    var setting = AdvancedSettings.FirstOrDefault(s => s.Name == name);
                    var isNew = setting == null;
                    if (isNew) setting = new Components.AdvancedSetting();

                    setting.Maximum = maximum;
                    setting.Minimum = minimum;
                    setting.Value = value;
                    setting.Name = name;
                    setting.Level = level;

                    if (isNew) AdvancedSettings.Add(setting);
                }
                // From the defaults string only the value slot is used, and only for settings
                // already found in the current string; names that appear only in the defaults are
                // ignored.
                foreach (Match m in regEx.Matches(strDefaultEEPROMSettings)) {
                    var name = m.Groups[1].Value;
                    var value = Convert.ToInt32(m.Groups[2].Value);

                    var setting = AdvancedSettings.FirstOrDefault(s => s.Name == name);
                    if (setting != null) {
                        setting.Default = value;
                    }
                }

                //send out event that advanced settings have loaded
                AdvancedSettingsLoaded?.Invoke(this, new PrinterEventArgs() { Printer = this, Success = true, UpdateDuration = sw.Elapsed });

                //Make copy of the current advanced settings
                if (CurrentSettings == null)
                    CurrentSettings = new List<Components.AdvancedSetting>();

                // The event above has already fired, so handlers that read CurrentSettings see the
                // previous snapshot. The copy is made field by field so later edits to
                // AdvancedSettings do not change this baseline.
                CurrentSettings.Clear();

                foreach (var setting in AdvancedSettings) {
                    var cSetting = new Components.AdvancedSetting();
                    cSetting.Default = setting.Default;
                    cSetting.Level = setting.Level;
                    cSetting.Maximum = setting.Maximum;
                    cSetting.Minimum = setting.Minimum;
                    cSetting.Name = setting.Name;
                    cSetting.Value = setting.Value;

                    CurrentSettings.Add(cSetting);
                }
            }
            catch (Exception ex) {
                // Also reached when Model is null or a settings string is null, since
                // Regex.Matches rejects a null input.
                logger.InfoException("Unable to load advanced settings from printer.", ex);

                AdvancedSettingsLoaded?.Invoke(this, new PrinterEventArgs() { Printer = this, Success = false, UpdateDuration = sw.Elapsed });
            }
        }

        /// <summary>
        /// Models whose EscapeCommand is "spacket" run the model's erase test. Others get a 9-byte
        /// command with the count written as ASCII decimal digits, followed by the byte 0x54 right
        /// after the last digit.
        /// </summary>
        public void EraseCards(int cardsToErase) {
            // Bytes 5 to 8 receive the digits and the trailing 0x54; slots left unused stay 0.
            byte[] cmd = { 0x1b, 0, 2, 0x54, 0x42, 0, 0, 0, 0 };
            if (model.EscapeCommand == "spacket") {
                // The test is found by its resource name; when none matches, nothing is sent and
                // no error is raised.
                var test = model.Tests.FirstOrDefault(t => t.Name == Resources.stErase);

                this.NumberOfCardsToErase = cardsToErase;
                test?.Run(this);
            }
            else {
                // Adding 0x30 turns a digit 0-9 into its ASCII character. For 7: cmd[5]=0x37,
                // cmd[6]=0x54.
                if (cardsToErase < 10) {
                    cmd[5] = (byte)(cardsToErase + 0x30);
                    cmd[6] = 0x54;
                }
                else if (cardsToErase < 100) {
                    int tensRemainder;
                    int tens = Math.DivRem(cardsToErase, 10, out tensRemainder);
                    cmd[5] = (byte)(tens + 0x30);
                    cmd[6] = (byte)(tensRemainder + 0x30);
                    cmd[7] = 0x54;
                }
                else {
                    // For 250: hundreds is 2 with remainder 50, then tens is 5 with remainder 0,
                    // giving 0x32, 0x35, 0x30, then 0x54 in cmd[8].
                    int hundredsRemainder;
                    int hundreds = Math.DivRem(cardsToErase, 100, out hundredsRemainder);
                    cmd[5] = (byte)(hundreds + 0x30);
                    // hundredsRemainder is reused as the out parameter, so after this call it
                    // holds the ones digit.
                    int tens = Math.DivRem(hundredsRemainder, 10, out hundredsRemainder);
                    cmd[6] = (byte)(tens + 0x30);
                    cmd[7] = (byte)(hundredsRemainder + 0x30);
                    cmd[8] = 0x54;
                }
                PrinterHelper.SendBytesToPrinter(InstalledName, cmd, "Erase Cards");
            }
        }

        /// <summary>
        /// The clean command comes from the matching entry in PrinterManager's loaded models, found
        /// by ModelType, not from this printer's Model instance. A missing entry or empty command
        /// returns without sending anything.
        /// </summary>
        public void Clean() {
            var mod = PrinterManager.Instance.LoadedModels.FirstOrDefault(m => m.ModelType == Model.ModelType);

            if (mod == null) return;

            string cleanCommand = mod.CleanCommand;
            if (string.IsNullOrEmpty(cleanCommand)) {
                logger.Debug("Unable to load clean command for {0}", mod.DisplayName);
                return;
            }
            // Non-spacket models send text: Regex.Unescape turns backslash escape sequences in the
            // stored prefix into real characters, and the clean command is appended after it.
            if (mod.EscapeCommand != "spacket") {
                string escapeCommand = mod.EscapeCommand;
                if (string.IsNullOrEmpty(escapeCommand)) {
                    logger.Debug("Unable to load escape command for {0}", mod.DisplayName);
                    return;
                }
                logger.Debug("Clean command sent to {0}", InstalledName);
                PrinterHelper.SendStringToPrinter(InstalledName, Regex.Unescape(escapeCommand) + cleanCommand);
            }
            else {
                logger.Debug("Clean command sent to {0}", InstalledName);
                // For spacket models the clean command is a hex string that SoapHexBinary.Parse
                // turns into bytes, so "0A0B" becomes 0x0A, 0x0B; a string that is not valid hex
                // throws out of Clean.
                PrinterHelper.SendBytesToPrinter(InstalledName, "Clean Printer", SoapHexBinary.Parse(cleanCommand).Value);
            }
        }

        /// <summary>
        /// Builds a settings string holding only the settings whose Value differs from the
        /// CurrentSettings snapshot, in the same "Name=value,min,max,level;" form that
        /// LoadAdvancedSettings parses. It hands that string to the PrinterInfo. The snapshot is
        /// not refreshed here, so LoadAdvancedSettings must run again before it reflects what was
        /// written.
        /// </summary>
        public bool SetAdvancedSettings() {
            try {
                var settingsWriter = new StringBuilder();

                // A null AdvancedSettings or CurrentSettings throws here and makes the method
                // return false.
                foreach (var setting in AdvancedSettings) {
                    var originalSetting = CurrentSettings.FirstOrDefault(s => s.Name == setting.Name);
                    if (originalSetting != null) {
                        // Settings that are not in the snapshot are never written. Example:
                        // CardFeedEnabled changed from 0 to 1 with range 0-1 and level 0 appends
                        // "CardFeedEnabled=1,0,1,0;".
                        if (setting.Value != originalSetting.Value) {
                            settingsWriter.AppendFormat("{0}={1},{2},{3},{4};", setting.Name, setting.Value, setting.Minimum, setting.Maximum, setting.Level);
                        }
                    }
                }

                var pi = PrinterManager.Instance.GetPrinterInfo(this);

                logger.Debug("Setting advanced settings for {0}", InstalledName);
                // With no changes, an empty string is assigned and the method still returns true.
                pi.CurrentEEPROMSettings = settingsWriter.ToString();
                return true;
            }
            catch (Exception ex) {
                logger.InfoException("Error setting advanced settings.", ex);
                return false;
            }
        }

        /// <summary>
        /// Writes Default into the value slot for every setting of level eeLevel whose Value
        /// differs from its Default. The local Value fields are left as they were.
        /// </summary>
        public bool SetAdvancedSettingsToDefaults(int eeLevel = 1) {
            try {
                logger.Debug("Setting advanced settings to defaults for {0}", InstalledName);
                var settings = new StringBuilder();
                foreach (var setting in AdvancedSettings.Where(s => s.Level == eeLevel)) {
                    if (setting.Value != setting.Default)
                        settings.AppendFormat("{0}={1},{2},{3},{4};", setting.Name, setting.Default, setting.Minimum, setting.Maximum, setting.Level);
                }

                var pi = PrinterManager.Instance.GetPrinterInfo(this);
                pi.CurrentEEPROMSettings = settings.ToString();
                return true;
            }
            catch (Exception ex) {
                logger.InfoException("Error setting advanced settings to defaults.", ex);
                return false;
            }
        }

        /// <summary>
        /// Unforced refresh: it honors the selected-printer skip and the supply cache.
        /// </summary>
        public void UpdatePrinter() {
            UpdatePrinter(false);
        }

        /// <summary>
        /// Runs these steps in order: reentrancy guard, firmware-upgrade wait, selected-printer
        /// skip, connection probe, component load, supply load and the final PrinterLoaded
        /// callback.
        /// </summary>
        public void UpdatePrinter(bool force) {
            if (Updating) {
                logger.Trace("{0} - Update canceled, already updating.", InstalledName);
                return;
            }
            Updating = true;

            // During a firmware update the refresh waits until CheckFirmwareUpdateCompleteTime is
            // set and has passed; MinValue counts as not yet set.
            if (Firmware.UpdateInProgress) {
                if (Firmware.CheckFirmwareUpdateCompleteTime == DateTime.MinValue) {
                    logger.Trace("{0} - Update canceled, currently updating firmware.", InstalledName);
                    Updating = false;
                    return;
                }
                if (Firmware.CheckFirmwareUpdateCompleteTime > DateTime.Now) {
                    logger.Trace("{0} - Update canceled, currently updating firmware.", InstalledName);
                    Updating = false;
                    return;
                }

                logger.Trace("{0} - Updating printer after firmware upgrade.", InstalledName);
            }

            // Each early return before the try clears Updating itself, since the finally below
            // does not cover it.
            if (SelectedWorkbenchPrinter && !force) {
                logger.Trace("{0} - Update canceled, currently selected Workbench printer.", InstalledName);
                Updating = false;
                return;
            }

            var sw = Stopwatch.StartNew();
            try {
                // Captured before the probe so the code below can tell a fresh connection from one
                // that was already up.
                var wasConnected = Connected;

                logger.Trace("{0} - Updating ", InstalledName);

                PrinterManager.Instance.PrinterLoading(this);

                bool success = false;

                // While a connection check is running, a second probe is not started; the current
                // Connected state stands in for the result.
                if (!ConnectionCheckInProgress)
                    success = LoadCardCount();
                else {
                    success = Connected;
                }

                if(success) { 
                    ConnectionState = PrinterConnectionState.Online;
                    LastSuccessfulConnection = DateTime.Now;
                    InformedOfDiscconnect = false;
                    // PrinterManager hears about the connection only on the change from
                    // disconnected to connected.
                    if (!wasConnected) {
                        wasConnected = true;
                        PrinterManager.Instance.UpdatePrinterConnection(this);
                    }

                    // While a legacy model is upgrading firmware, every successful update
                    // refreshes the connection again.
                    if (Firmware.UpdateInProgress && Model.IsLegacy()) {
                        PrinterManager.Instance.UpdatePrinterConnection(this);
                    }
                }
                else {
                    // A printer that never answered, or has been silent for over 5 minutes,
                    // becomes Offline and the update stops here. Example: last success 3 minutes
                    // ago gives Unknown, and the update goes on to components and supplies.
                    // Listeners then get a failed PrinterLoaded and later a successful one.
                    if (LastSuccessfulConnection == DateTime.MinValue || (DateTime.Now - LastSuccessfulConnection).TotalMinutes > 5) {
                        ConnectionState = PrinterConnectionState.Offline;
                        PrinterManager.Instance.PrinterLoaded(this, sw.Elapsed, false);
                        Updating = false;
                        return;
                    }
                    
                    ConnectionState = PrinterConnectionState.Unknown;
                    PrinterManager.Instance.PrinterLoaded(this, sw.Elapsed, false);
                }

                if (!ComponentsLoaded || force) {
                    LoadComponents();
                }

                // An interval of 0 can never exceed the elapsed minutes, so a forced update always
                // reloads supplies.
                if (force) {
                    LoadSupplies(0);
                }
                else {
                    LoadSupplies(supplyUpdateMinuteInterval);
                }

                sw.Stop();
                logger.Trace("{0} - Update finished after {1}.", InstalledName, sw.Elapsed);

                PrinterManager.Instance.PrinterLoaded(this, sw.Elapsed, true);

            } catch (ArgumentNullException) {
                sw.Stop();

                // This uses the same 5-minute grace period as above: Offline after it, Unknown
                // inside it.
                if (LastSuccessfulConnection == DateTime.MinValue || (DateTime.Now - LastSuccessfulConnection).TotalMinutes > 5) {
                    ConnectionState = PrinterConnectionState.Offline;
                    PrinterManager.Instance.PrinterLoaded(this, sw.Elapsed, false);
                    return;
                }
                ConnectionState = PrinterConnectionState.Unknown;
                PrinterManager.Instance.PrinterLoaded(this, sw.Elapsed, false);
            }
            catch (ObjectDisposedException) {
                // Ignore, thrown when shutting down
            }
            finally {
                // Clears the flag on every path inside the try, including the returns and
                // exceptions that are not caught here.
                Updating = false;
            }
        }


        /// <summary>
        /// Returns at once; the probe runs on a long-running task. An inner task calls
        /// LoadCardCount, and the outer task waits for it up to the timeout, then sets Offline or
        /// Online and notifies PrinterManager.
        /// </summary>
        public void CheckConnection(int timeoutMilleseconds) {
            if(connectionCheckInProgress || Updating)
                return;

            // Set before the task starts, so a second call made right away returns without
            // starting another probe.
            connectionCheckInProgress = true;

            Task.Factory.StartNew(() => {
                var ts = TaskScheduler.Default;
                var tokenSource = new CancellationTokenSource();
                bool loaded = false;

                var t = new Task(() => {
                    // loaded is written by the inner task and read only after Wait reports that
                    // the task finished. A failed read sets Offline from inside the task.
                    if (!(loaded = LoadCardCount())) {
                        ConnectionState = PrinterConnectionState.Offline;
                        PrinterManager.Instance.PrinterLoaded(this, new TimeSpan(), false);
                    }
                }, tokenSource.Token);

                t.Start(ts);

                // These four model types get twice the timeout; 5000 ms becomes 10000 ms.
                if (Model.ModelType == PrinterModelType.HDP600CardPrinter || Model.ModelType == PrinterModelType.HDP600CR100CardPrinter || Model.ModelType == PrinterModelType.HDPiiPlusCardPrinter || Model.ModelType == PrinterModelType.HDPiiCardPrinter) {
                    timeoutMilleseconds = timeoutMilleseconds * 2;
                }

                // Wait returns false on timeout but does not stop the inner task, which may still
                // finish later and change ConnectionState.
                var success = t.Wait(timeoutMilleseconds);

                if (!success) {
                    ConnectionState = PrinterConnectionState.Offline;
                    PrinterManager.Instance.PrinterLoaded(this, new TimeSpan(), false);
                }
                else {
                    // Online is reported only when the card count was read and the printer was not
                    // already connected, so listeners are not told again about a connection that was
                    // already up.
                    if (loaded && !this.Connected) {
                        ConnectionState = PrinterConnectionState.Online;
                        PrinterManager.Instance.UpdatePrinterConnection(this);
                        PrinterManager.Instance.PrinterLoaded(this, new TimeSpan(), true);
                    }
                }
                this.connectionCheckInProgress = false;
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Flattens the panel text. "\n\r" pairs are removed first. If no "\n" remains, every "\r"
        /// becomes "\r\n" and then disappears, so "A\rB" becomes "AB". Otherwise "\r\n" is removed
        /// and each lone "\r" becomes a line-width run of spaces, so "A\r\nB\rC" on a two-line
        /// panel becomes "AB", 16 spaces, then "C".
        /// </summary>
        public string GetLEDText() {
            // This lookup sits outside the try, so its exceptions reach the caller; errors during
            // formatting are logged and the text built so far is returned.
            var pi = PrinterManager.Instance.GetPrinterInfo(this);

            string panelText = string.Empty;
            try {

                if (pi.LCDInfo == null)
                    return string.Empty;

                panelText = pi.LCDInfo.Replace("\n\r", string.Empty);


                if (!panelText.Contains("\n"))
                    panelText = panelText.Replace("\r", "\r\n");

                panelText = panelText.Replace("\r\n", string.Empty);
                // Four-line panels are 20 characters wide; every other panel style uses 16.
                var charsPerLine = Model.PanelStyle == Enums.PanelStyle.FourLine ? 20 : 16;
                panelText = panelText.Replace("\r", new string(' ', charsPerLine));
            }
            catch (Exception ex) {
                logger.DebugException("Error formatting panel text", ex);
            }

            return panelText;
        }

        public Bitmap GetLCDImage() {
            // Models without a graphic LCD return null at once.
            if (!model.GraphicLCD) return null;

            var pi = PrinterManager.Instance.GetPrinterInfo(this);

            byte[] data = new byte[0];
            // The reply bytes are image data; a null reply gives a null bitmap.
            data = pi.SendAPDU(5, 2, 0, 0, 0, null);

            if (data == null) return null;

            // GDI+ needs the source stream to stay open for the bitmap's lifetime, so the stream
            // is not disposed here. Data that is not a valid image makes Image.FromStream throw
            // ArgumentException.
            MemoryStream ms = new MemoryStream(data);

            return (Bitmap)Image.FromStream(ms);
        }

        /// <summary>
        /// Returns an empty string when the installed name is not a valid printer for
        /// System.Drawing. Otherwise it converts the printer's default DEVMODE to XML through the
        /// PrinterInfo.
        /// </summary>
        public string GetDevModeXML() {
            var printerSettings = new System.Drawing.Printing.PrinterSettings();
            printerSettings.PrinterName = InstalledName;
            if (!printerSettings.IsValid) return string.Empty;

            // GetHdevmode allocates unmanaged memory owned by the caller, which is why the handle
            // is freed after the conversion below.
            var devMode = printerSettings.GetHdevmode(printerSettings.DefaultPageSettings);

            var p = PrinterManager.Instance.GetPrinterInfo(this);
            string xmlDevMode = string.Empty;
            p.DevmodeToXMLEx(ref xmlDevMode, devMode);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(devMode);

            return xmlDevMode;
        }

        /// <summary>
        /// Reads the card count as a liveness probe and returns true only when a count was stored.
        /// On failure it looks up the printer's server and share, records them as NetworkName and
        /// Shared, and retries once against that network path.
        /// </summary>
        public bool LoadCardCount() {
            try {
                connectionCheckInProgress = true;
                logger.Trace("{0} - Loading card count", InstalledName);
                
                //P600 has to use CardCount from SDK since the Win Driver info can get out of sync after print jobs
                if (Model.ModelType == PrinterModelType.HDP600CardPrinter || Model.ModelType == PrinterModelType.HDP600CR100CardPrinter) {
                    var pi = PrinterManager.Instance.GetPrinterInfo(this);
                    CardCount = pi.CardCount;
                }
                else {
                    // A shared printer with a known network name is queried by its network path;
                    // otherwise the installed name is used.
                    if (Shared && !string.IsNullOrWhiteSpace(NetworkName))
                        CardCount = Convert.ToInt32(PrinterHelper.GetPrinterData(NetworkName, "CardCount", true));
                    else
                        CardCount = Convert.ToInt32(PrinterHelper.GetPrinterData(InstalledName, "CardCount", true));
                }
                logger.Trace("{0} - Card Count: {1}", InstalledName, CardCount);
                return true;
            }
            catch (Exception) {
                // Any failure of the first read comes here, including a model lookup on a null
                // Model.
                var info = PrinterHelper.GetPrinter(InstalledName);
                if (!string.IsNullOrWhiteSpace(info.pShareName) && !string.IsNullOrWhiteSpace(info.pServerName)) {
                    // Builds "server\share" from the printer info, so server "S" and share "P"
                    // give "S\P".
                    NetworkName = string.Format("{0}\\{1}", info.pServerName, info.pShareName);
                    Shared = info.Attributes.HasFlag(PrinterHelper.PrinterAttributes.Shared);
                    try {
                        if (Model.ModelType == PrinterModelType.HDP600CardPrinter || Model.ModelType == PrinterModelType.HDP600CR100CardPrinter) {
                            var pi = PrinterManager.Instance.GetPrinterInfo(this);
                            CardCount = pi.CardCount;
                        }
                        else {
                            // The retry always uses NetworkName, even when the Shared attribute
                            // was not set.
                            CardCount = Convert.ToInt32(PrinterHelper.GetPrinterData(NetworkName, "CardCount", true));
                        }
                        return true;
                    }
                    catch (Exception) {
                        logger.Trace("{0} - Error loading card count. Printer is Offline", InstalledName);
                    }
                }
                return false;
            }
            finally {
                // Runs on every exit, returns included, so the flag never stays set after a read.
                connectionCheckInProgress = false;
            }
        }

        /// <summary>
        /// Creates a new PrinterInfo from the installed name for each press rather than using
        /// PrinterManager's instance.
        /// </summary>
        public void PressButton(PrinterButton button) {
            var pi = new PrinterInfo(InstalledName);
            pi.SimulateButtonPress(button);
        }

        /// <summary>
        /// Counts only the contactless and contact chip encoders; magnetic encoding does not make
        /// this true.
        /// </summary>
        public bool HasEncoders() {
            return HasiClass || HasMifare || HasProx || HasSmartCard;
        }

        /// <summary>
        /// Fire-and-forget: the numeric arguments are converted with Convert.ToInt32 inside the
        /// task, so bad input faults the task and does not reach the caller. The event fires only
        /// when a reply arrives and a handler is attached.
        /// </summary>
        public static void ExecuteUtilityCommand(string printerName, string adpuClass, string instruction, string param1, string param2, bool returnValue = false) {
            Task.Factory.StartNew(() => {
                var pi = new PrinterInfo(printerName);

                if (returnValue) {
                    var res = pi.SendAPDU(Convert.ToInt32(adpuClass), Convert.ToInt32(instruction), Convert.ToInt32(param1), Convert.ToInt32(param2));
                    if (res != null && UtilityCommandResultReturned != null) {
                        PrinterEventArgs result = new PrinterEventArgs();
                        // The printer is matched by installed name and may be null when
                        // PrinterManager does not list it.
                        result.Printer = PrinterManager.Instance.Printers.FirstOrDefault(p => p.InstalledName == printerName);
                        // An empty or whitespace-only reply is replaced with a fixed message so
                        // handlers always receive some text.
                        if (string.IsNullOrWhiteSpace(res.BytesToString())) {
                            result.Result = "Returned an empty string";
                        }
                        else {
                            result.Result = res.BytesToString();
                        }

                        UtilityCommandResultReturned(null, result);
                    }
                }
                else
                    pi.SendAPDU(Convert.ToInt32(adpuClass), Convert.ToInt32(instruction), Convert.ToInt32(param1), Convert.ToInt32(param2));
            });
        }

        /// <summary>
        /// Legacy models read each module from PrinterInfo; an encoder counts as present unless its
        /// station reports NotInstalled. Other models parse the "ConfigInfo" reply.
        /// </summary>
        public void LoadComponents() {
            if (Model.IsLegacy()) {
                PrinterInfo pi = PrinterManager.Instance.GetPrinterInfo(this);
                HasLamination = pi.HasLamination;
                HasFlipper = pi.HasFlipper;
                HasMagneticEncoding = !(pi.StationStatus(Station.Encoder) == RibbonErrors.NotInstalled);
                HasSmartCard = !(pi.StationStatus(Station.ContactBasedSmartCard) == RibbonErrors.NotInstalled);
                HasMifare = !(pi.StationStatus(Station.Mifare) == RibbonErrors.NotInstalled);
                HasProx = !(pi.StationStatus(Station.Prox) == RibbonErrors.NotInstalled);
                HasiClass = !(pi.StationStatus(Station.iClass) == RibbonErrors.NotInstalled);
                Has600DPIHeader = pi.Has600DPIPrintHead;
            }
            else {
                // An empty reply is retried once; if the second is also empty, all flags keep
                // their earlier values.
                var configInfo = PrinterManager.Instance.GetPrinterData(this, "ConfigInfo");

                if (string.IsNullOrEmpty(configInfo)) {
                    configInfo = PrinterManager.Instance.GetPrinterData(this, "ConfigInfo");
                    if (string.IsNullOrEmpty(configInfo)) {
                        return;
                    }
                }

                // Digits may be empty, and an empty value for a known key makes Convert.ToInt32
                // throw out of this method. "LamModule=1;MagModule=0;" sets HasLamination and
                // leaves HasMagneticEncoding as it was.
                var regEx = new Regex("(\\w*)=(\\d*);");
                foreach (Match m in regEx.Matches(configInfo)) {
                    switch (m.Groups[1].Value) {
                        case "LamModule":
                            if (Convert.ToInt32(m.Groups[2].Value) > 0) {
                                HasLamination = true;
                            }
                            break;

                        case "FlipperModule":
                            if (Convert.ToInt32(m.Groups[2].Value) > 0) {
                                HasFlipper = true;
                            }
                            break;

                        case "MagModule":
                            if (Convert.ToInt32(m.Groups[2].Value) > 0) {
                                HasMagneticEncoding = true;
                            }
                            break;

                        case "SmartCard":
                            if (Convert.ToInt32(m.Groups[2].Value) > 0) {
                                HasSmartCard = true;
                            }
                            break;

                        case "MifareEncoder":
                            if (Convert.ToInt32(m.Groups[2].Value) > 0) {
                                HasMifare = true;
                            }
                            break;

                        case "ProxEncoder":
                            if (Convert.ToInt32(m.Groups[2].Value) > 0) {
                                HasProx = true;
                            }
                            break;

                        case "iClassEncoder":
                            if (Convert.ToInt32(m.Groups[2].Value) > 0) {
                                HasiClass = true;
                            }
                            break;

                        case "600DPIHead":
                            if (Convert.ToInt32(m.Groups[2].Value) > 0) {
                                Has600DPIHeader = true;
                            }
                            break;

                        // SecureMark and DockingStation are recognised but change nothing; keys
                        // not listed are skipped.
                        case "SecureMark":
                            break;

                        case "DockingStation":
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// supplyUpdateInterval is in minutes, so 0 forces a reload. A load reads the serial number
        /// once, refreshes the firmware version, then parses the ribbon, film and, when lamination
        /// is present, both laminate slots.
        /// </summary>
        public void LoadSupplies(int supplyUpdateInterval) {
            
            if ((DateTime.Now - LastSupplyUpdate).TotalMinutes < supplyUpdateInterval) {
                if ((DateTime.Now - LastSupplyUpdate).TotalSeconds * 1000 < (2 * PrinterUpdateInterval)) {
                    logger.Trace("{0} - Supplies information valid until {1}", InstalledName, LastSupplyUpdate.AddMinutes(supplyUpdateInterval + 1).ToShortTimeString());
                }
            }
            else {
                var sw = new Stopwatch();
                sw.Start();
                try {
                    logger.Trace("{0} - Loading supplies", InstalledName);

                    if (string.IsNullOrEmpty(SerialNumber)) {
                        var res = PrinterManager.Instance.GetPrinterData(this, "SerialNumber");
                        // Null characters are stripped from the serial number reply.
                        SerialNumber = res.Replace("\0", "");
                    }

                    Firmware.GetFirmwareVersion();

                    string ribbonInfo = PrinterManager.Instance.GetPrinterData(this, "RibbonInfo");

                    // A Ribbon object exists after every load, even when the reply is empty; Film
                    // and Laminator are created only when their reply has data.
                    if (Ribbon == null) {
                        Ribbon = new Components.Ribbon();
                    }

                    if (!string.IsNullOrEmpty(ribbonInfo)) {
                        // Values may hold letters, digits, underscores and hyphens;
                        // "PercentRemaining=80;" sets Remaining to 80.
                        var regEx = new Regex("(\\w*)=([\\w-]*);");
                        var mCollection = regEx.Matches(ribbonInfo);
                        foreach (Match m in mCollection) {

                            switch (m.Groups[1].Value) {
                                case "PartNumber":
                                    Ribbon.PartNumber = m.Groups[2].Value;
                                    break;

                                case "OEMPartNumber":
                                    Ribbon.OEMPartNumber = m.Groups[2].Value;
                                    break;

                                case "Type":
                                    // Enum.Parse is case-sensitive and throws ArgumentException
                                    // for an unknown name. That lands in the general catch below,
                                    // which logs it and leaves LastSupplyUpdate unchanged, so the
                                    // next call reloads.
                                    Ribbon.Type = (RibbonTypes)Enum.Parse(typeof(RibbonTypes), m.Groups[2].Value);
                                    break;

                                case "PercentRemaining":
                                    Ribbon.Remaining = Convert.ToInt32(m.Groups[2].Value);
                                    break;
                            }
                        }
                    }

                    var filmInfo = PrinterManager.Instance.GetPrinterData(this, "FilmInfo");
                    if (!string.IsNullOrEmpty(filmInfo)) {
                        if (Film == null) {
                            Film = new Components.Film();
                        }

                        var regEx = new Regex("(\\w*)=([\\w-]*);");
                        var mCollection = regEx.Matches(filmInfo);
                        foreach (Match m in mCollection) {

                            switch (m.Groups[1].Value) {
                                case "PartNumber":
                                    Film.PartNumber = m.Groups[2].Value;
                                    break;

                                case "OEMPartNumber":
                                    Film.OemPartNumber = m.Groups[2].Value;
                                    break;

                                case "Type":
                                    Film.Type = (FilmTypes)Enum.Parse(typeof(FilmTypes), m.Groups[2].Value);
                                    break;

                                case "PercentRemaining":
                                    Film.Remaining = Convert.ToInt32(m.Groups[2].Value);
                                    break;
                            }
                        }
                    }

                    if (HasLamination) {
                        // The two laminate slots are read with the keys "LaminateInfo_0" and
                        // "LaminateInfo_1".
                        var laminateInfo1 = PrinterManager.Instance.GetPrinterData(this, "LaminateInfo_0");
                        if (!string.IsNullOrEmpty(laminateInfo1)) {
                            if (Laminator == null) {
                                // A newly created Laminator gets its first laminate here; the
                                // second slot below is created on its own when needed.
                                Laminator = new Components.Laminator();
                                Laminator.Laminate1 = new Components.Laminate();
                            }

                            var regEx = new Regex("(\\w*)=([\\w-]*);");
                            var mCollection = regEx.Matches(laminateInfo1);
                            foreach (Match m in mCollection) {

                                switch (m.Groups[1].Value) {
                                    case "PartNumber":
                                        Laminator.Laminate1.PartNumber = m.Groups[2].Value;
                                        break;

                                    case "OEMPartNumber":
                                        Laminator.Laminate1.OEMPartNumber = m.Groups[2].Value;
                                        break;

                                    case "Type":
                                        Laminator.Laminate1.Type = (LamTypes)Enum.Parse(typeof(LamTypes), m.Groups[2].Value);
                                        break;

                                    case "PercentRemaining":
                                        Laminator.Laminate1.Remaining = Convert.ToInt32(m.Groups[2].Value);
                                        break;
                                }
                            }
                        }

                        var laminateInfo2 = PrinterManager.Instance.GetPrinterData(this, "LaminateInfo_1");
                        if (!string.IsNullOrEmpty(laminateInfo2)) {
                            // Created here too because the first slot's reply may have been empty.
                            if (Laminator == null) Laminator = new Components.Laminator();
                            if (Laminator.Laminate2 == null) {
                                Laminator.Laminate2 = new Components.Laminate();
                            }

                            var regEx = new Regex("(\\w*)=([\\w-]*);");
                            var mCollection = regEx.Matches(laminateInfo2);
                            foreach (Match m in mCollection) {

                                switch (m.Groups[1].Value) {
                                    case "PartNumber":
                                        Laminator.Laminate2.PartNumber = m.Groups[2].Value;
                                        break;

                                    case "OEMPartNumber":
                                        Laminator.Laminate2.OEMPartNumber = m.Groups[2].Value;
                                        break;

                                    case "Type":
                                        Laminator.Laminate2.Type = (LamTypes)Enum.Parse(typeof(LamTypes), m.Groups[2].Value);
                                        break;

                                    case "PercentRemaining":
                                        Laminator.Laminate2.Remaining = Convert.ToInt32(m.Groups[2].Value);
                                        break;
                                }
                            }
                        }
                    }

                    // Written only after every part loaded, so a failure anywhere above is retried
                    // on the next call.
                    LastSupplyUpdate = DateTime.Now;
                    sw.Stop();

                    logger.Trace("{0} - Loading supplies finished after: {1}", InstalledName, sw.Elapsed);
                }
                catch (ArgumentNullException ex) {
                    if (sw.IsRunning) {
                        sw.Stop();
                    }
                    // The original exception is kept as the inner exception of a plain Exception
                    // that names the printer.
                    throw new Exception(string.Format("{0} - ERROR - Loading Supplies ", InstalledName), ex);
                }
                catch(Exception e) {
                    if (sw.IsRunning) { sw.Stop(); }
                    logger.DebugException("Error loading supplies", e);

                }
            }
        }

        public void LoadSwiftIDVersion() {

        }

        /// <summary>
        /// Applies the same flattening as GetLEDText to a given string. A null input returns an
        /// empty string, and "X\rY" with no "\n" becomes "XY".
        /// </summary>
        private string FixPanelText(string panelText) {
            var result = string.Empty;

            try {
                if (panelText == null)
                    return string.Empty;

                result = panelText.Replace("\n\r", string.Empty);


                if (!result.Contains("\n"))
                    result = result.Replace("\r", "\r\n");

                result = result.Replace("\r\n", string.Empty);
                
                // Four-line panels pad with 20 spaces per lone "\r"; others pad with 16.
                var charsPerLine = Model.PanelStyle == Enums.PanelStyle.FourLine ? 20 : 16;
                result = result.Replace("\r", new string(' ', charsPerLine));
            }
            catch (Exception ex) {
                // On error the partly processed text is returned rather than the input.
                logger.DebugException("Error formatting panel text", ex);
            }
            return result;
        }

        #endregion
    }
}
