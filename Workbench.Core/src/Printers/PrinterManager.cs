/*
 * Keeps one process-wide registry of installed printers and raises events as printers load,
 * connect and disconnect. RefreshPrinters empties the shared Printers bag and refills it on a
 * background task, building one object per installed printer name through PrinterFactory;
 * UpdatePrinters then updates each printer and raises PrintersRefreshed. PrinterLoading,
 * PrinterLoaded, UpdatePrinterConnection and DisconnectPrinter turn status reports about a single
 * printer into events and keep its connection flags in step. Supported model names are rebuilt
 * from ExternalModels and, in Append mode, from embedded XML configuration resources. Static
 * helpers extract firmware files from a zip package and move a printer's configuration file, and a
 * lazily built dictionary serves localized resource strings.
 */
using Fargo.PrinterSDK;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Drawing.Printing;
using System.Resources;
using System.Globalization;
using Workbench.Core.OEM;
using System.Xml;
using Ionic.Zip;
using Workbench.Core.Exceptions;
using System.Threading;
using System.IO;
using Fargo;
using System.Configuration;

namespace Workbench.Core.Printers
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Defines the printer manager
    /// </summary>
    //------------------------------------------------------------------------------
    public sealed class PrinterManager
    {
        /// <summary>
        /// Lock object used only while creating the singleton in Instance.
        /// </summary>
        private static object syncRoot = new Object();

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once in the constructor and afterwards only drained and refilled, so a caller
        /// holding the Printers reference keeps seeing the current contents.
        /// </summary>
        private ConcurrentBag<IWorkbenchPrinter> printers;

        #region Constructors

        /// <summary>
        /// The optional setting is given in seconds and stored in milliseconds: "30" gives 30000. A
        /// missing, unparsable or zero value keeps the 10000 default. At this point ExternalModels
        /// is still null, so UpdateSupportedModels fills SupportedModels with the embedded
        /// configuration names only, because Append is the default modifier.
        /// </summary>
        public PrinterManager()
        {
            if (ConfigurationManager.AppSettings["AllPrintersConnectionRefreshIntervalSeconds"] != null)
            {
                int seconds = 0;
                if (int.TryParse(ConfigurationManager.AppSettings["AllPrintersConnectionRefreshIntervalSeconds"], out seconds))
                {
                    if (seconds != 0)
                        printerUpdateInterval = seconds * 1000;
                }
            }
            printers = new ConcurrentBag<IWorkbenchPrinter>();
            Startup = true;
            LoadedModels = new ConcurrentBag<Model>();
            UpdateSupportedModels();
        }

        void UpdateModels()
        {
            foreach (var modelName in SupportedModels)
            {
                bool found = false;
                foreach (var loadedModel in LoadedModels)
                {
                    if (SupportedModels.Contains(loadedModel.Name))
                        found = true;
                }
                if (!found)
                {
                    Model modelToBeRemoved = LoadedModels.FirstOrDefault(m => m.Name == modelName);
                    LoadedModels.TryTake(out modelToBeRemoved);
                }

            }
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Updates all printers and raises the printers refreshed event.
        /// </summary>
        //------------------------------------------------------------------------------
        private void UpdatePrinters()
        {
            //First update the printers
            foreach (var printer in Printers)
            {
                try
                {
                    printer.UpdatePrinter();
                }
                catch (Exception ex)
                {
                    logger.LogException(LogLevel.Error, "Error updating printer.", ex);
                }
            }
           
            // Listeners are told of the refresh even when an update threw. Each printer has its
            // own try block, so one failing printer does not stop the updates of the others.
            InitialPrintersLoaded = true;
            // Raised after the updates have run, so subscribers see the state each printer reached
            // during this pass.
            if (PrintersRefreshed != null) PrintersRefreshed(this, new PrinterEventArgs());

            // While Startup is true, every pass logs the printer status and starts its own
            // five-second timer. The first timer to finish clears the flag, which stops the
            // logging on later passes.
            if (Startup)
            {
                LogPrinterStatus();
                Task.Factory.StartNew( () => { Thread.Sleep(5000) ; Startup = false; } );
            }
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Get all printer object based on installed printer names and update printer 
        /// collection
        /// </summary>
        //------------------------------------------------------------------------------
        public void RefreshPrinters()
        {
            // The flag stays false until UpdatePrinters finishes on the background task. This
            // method returns at once, so callers must wait for the event or poll the flag.
            InitialPrintersLoaded = false;
            Task.Factory.StartNew(() =>
            {
                logger.Info("Refreshing printers");
                UpdatePrinterList();
                // This first event fires once the list has been rebuilt but before any printer is
                // updated. Listeners therefore get PrintersRefreshed twice per refresh, and the
                // second time comes from UpdatePrinters.
                if (PrintersRefreshed != null) PrintersRefreshed(this, new PrinterEventArgs());
                UpdatePrinters();
                logger.Info("Refreshing printers complete.");
            });
           
        }

        void UpdatePrinterList()
        {
            // The bag is emptied one item at a time with TryTake. Printers held by the previous
            // pass are dropped, and new objects are built for every name.
            while (!Printers.IsEmpty)
            {
                IWorkbenchPrinter updatingPrinter;
                Printers.TryTake(out updatingPrinter);
            }

            // Printers are created concurrently. ConcurrentBag.Add is thread-safe, but the order
            // of the bag does not follow the order of the names. A name for which the factory
            // returns null is skipped without a log entry.
            Parallel.ForEach(AllPrinterNames, (printerName) =>
            {
                IWorkbenchPrinter newPrinter = PrinterFactory.CreatePrinter(printerName);
                if (newPrinter !=null)
                {
                    logger.Trace("Adding new printer: {0}", printerName);
                    Printers.Add(newPrinter);
                }
            });
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Adds model with associated printer
        /// </summary>
        //------------------------------------------------------------------------------
        public void AddModel(Model model)
        {
            // Model names are kept unique: a model whose name is already loaded is ignored, even
            // when it is a different object.
            if (LoadedModels.FirstOrDefault(m => m.Name == model.Name) == null)
                this.LoadedModels.Add(model);
        }

        #endregion

        #region Properties

        public event PrinterUpdatedEventHandler PrinterUpdated;
        public event PrinterUpdatingEventHandler PrinterUpdating;
        public event PrinterConnectedEventHandler PrinterConnected;
        public event PrinterDisconnectedEventHandler PrinterDisconnected;
        public event PrintersRefreshedEventHandler PrintersRefreshed;
        public delegate void PrinterUpdatedEventHandler(Object sender, PrinterEventArgs e);
        public delegate void PrinterUpdatingEventHandler(Object sender, PrinterEventArgs e);
        public delegate void PrinterConnectedEventHandler(Object sender, PrinterEventArgs e);
        public delegate void PrinterDisconnectedEventHandler(Object sender, PrinterEventArgs e);
        public delegate void PrintersRefreshedEventHandler(Object sender, PrinterEventArgs e);

        /// <summary>
        /// Updating is set whether or not anyone subscribes; only the event and its trace line
        /// depend on subscribers.
        /// </summary>
        public void PrinterLoading(Printer printer)
        {
            printer.Updating = true;
            if (PrinterUpdating != null)
            {
                logger.Trace("Printer loading: {0}", printer.InstalledName);
                var newEvent = new PrinterEventArgs() { Printer = printer };
                PrinterUpdating(this, newEvent);
            }
        }

        public void PrinterLoaded(Printer printer, TimeSpan duration, bool success)
        {

            printer.Updating = false;
            // A successful load clears the flag so that a later failed load can report the
            // disconnect again.
            if (success)
                printer.InformedOfDiscconnect = false;

            if (PrinterUpdated != null)
            {
                logger.Trace("Printer loaded: {0}", printer.InstalledName);
                var newEvent = new PrinterEventArgs() { Printer = printer, UpdateDuration = duration, Success = success };
                PrinterUpdated(this, newEvent);
            }
            // A disconnect is reported only for a failed load of a printer that is not connected
            // now, was connected earlier and has not yet been reported. The flag is set only after
            // the event is raised, so while nobody subscribes, each failed load keeps trying to
            // report it.
            if (!success)
            {
                if (!printer.Connected)
                {
                    if (printer.WasConnected)
                    {                        
                        if (!printer.InformedOfDiscconnect)
                        {
                            if (PrinterDisconnected != null)
                            {
                                logger.Trace("Printer disconnected: {0}", printer.InstalledName);
                                var newEvent = new PrinterEventArgs() { Printer = printer };
                                PrinterDisconnected(this, newEvent);
                                printer.InformedOfDiscconnect = true;
                            }
                        }
                    }
                }
            }
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Raises the printer connected event and completes a pending legacy firmware update
        /// </summary>
        /// <param name="printer">Printer</param>
        //------------------------------------------------------------------------------
        public void UpdatePrinterConnection(Printer printer)
        {
            // WasConnected is set, and a pending legacy firmware update is completed, whether or
            // not anyone subscribes to PrinterConnected.
            printer.WasConnected = true;
            // For a legacy model with an update in progress, the flag is cleared before completion
            // is signalled. A second connection report therefore does not signal completion twice.
            if (printer.Model.IsLegacy())
            {
                if (printer.Firmware.UpdateInProgress)
                {
                    printer.Firmware.UpdateInProgress = false;
                    printer.Firmware.SetFirmwareUpdateComplete();
                }
            }
            if (PrinterConnected != null)
            {
                logger.Trace("Printer connected: {0}", printer.InstalledName);
                var newEvent = new PrinterEventArgs() { Printer = printer };
                PrinterConnected(this, newEvent);
            }
            else
            {
                logger.Trace("No subscribers for UpdatePrinterConnection.  Printer: {0}", printer.InstalledName);
            }
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Marks the printer offline and raises the printer disconnected event
        /// </summary>
        /// <param name="printer">Printer</param>
        //------------------------------------------------------------------------------
        public void DisconnectPrinter(Printer printer)
        {
            // The printer goes offline even when nobody subscribes. InformedOfDiscconnect is left
            // unchanged, so a failed load in PrinterLoaded may still raise PrinterDisconnected for
            // the same printer.
            printer.ConnectionState = PrinterConnectionState.Offline;
            var newEvent = new PrinterEventArgs();
            newEvent.Printer = printer;
            if (PrinterDisconnected != null)
                PrinterDisconnected(this, newEvent);
        }

        /// <summary>
        /// Marked volatile so that a thread reading it outside the lock in Instance does not see
        /// the reference before the constructor has finished.
        /// </summary>
        private static volatile PrinterManager instance;
        public static PrinterManager Instance
        {
            get
            {
                // Double-Checked Locking is used here to guard the instance
                // without incurring lock overhead with each get.
                if (instance == null)
                {
                    lock (PrinterManager.syncRoot)
                    {
                        if (instance == null)
                            instance = new PrinterManager();
                    }
                }

                return instance;
            }
        }

        private List<string> allPrinterNames = new List<string>();
        /// <summary>
        /// The names are read from PrinterSettings.InstalledPrinters only while the cached list is
        /// empty. After the first non-empty read, printers installed later are not picked up by
        /// RefreshPrinters.
        /// </summary>
        public List<string> AllPrinterNames
        {
            get
            {
                if (allPrinterNames.Count == 0)
                {
                    allPrinterNames = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
                }
                return allPrinterNames;
            }
        }
        public ConcurrentBag<IWorkbenchPrinter> Printers
        {
            get { return printers; }
        }
        public ConcurrentBag<Model> LoadedModels { get; set; }

        public List<Model> ExternalModels { get; set; }

        public List<string> SupportedModels { get; set; }

        private int printerUpdateInterval = 10000;
        /// <summary>
        /// Volatile because the timer task started in UpdatePrinters clears the flag from another
        /// thread.
        /// </summary>
        private volatile bool startup = true;
        public bool Startup
        {
            get { return startup; }
            set { startup = value; }
        }
        public bool InitialPrintersLoaded { get; set; }

        public string PrinterDataFolder { get; set; }

        private double legacyPrinterVerificationDelaySeconds = 60.0;
        public double LegacyPrinterVerificationDelaySeconds
        {
            get { return legacyPrinterVerificationDelaySeconds; }
            set { legacyPrinterVerificationDelaySeconds = value; }
        }
        public CultureInfo CurrentUICulture { get; set; }
        PrinterListModifierEnum printerListModifier = PrinterListModifierEnum.Append;
        public PrinterListModifierEnum PrinterListModifier
        {
            get { return printerListModifier; }
            // Setting the modifier rebuilds SupportedModels at once. Append adds the embedded
            // configuration names, and any other value leaves only the ExternalModels names.
            set
            {
                printerListModifier = value;
                UpdateSupportedModels();
            }
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Logs the printer status.
        /// </summary>
        //------------------------------------------------------------------------------
        public static void LogPrinterStatus()
        {
            bool titleWritenForNotConnected = false;
            bool titleWritenForConnected = false;

            // A header flag starts out true when its group is empty, so no header is written for a
            // group that has no printers.
            titleWritenForConnected = !Instance.Printers.Any(p => p.Connected);
            titleWritenForNotConnected = !Instance.Printers.Any(p => !p.Connected);

            // Sorting puts disconnected printers (false) before connected ones, then orders by
            // model name; Reverse turns this into connected printers first, model names
            // descending. Every item must be a Printer, or the cast in the loop throws.
            foreach (Printer printer in (from p in Instance.Printers
                                        orderby p.Connected, p.Model.Name
                                        select p).Reverse())
            {
                if (printer.Connected && titleWritenForConnected == false)
                {                    
                    logger.Info("---  Connected    Printers  ---");
                    titleWritenForConnected = true;
                }
                if (!printer.Connected && titleWritenForNotConnected == false)
                {
                    logger.Info("---  Disconnected Printers  ---");
                    titleWritenForNotConnected = true;
                }
                logger.Info(printer.InstalledName);
            }
        }


        //------------------------------------------------------------------------------
        /// <summary>
        /// Process zip with firmware and configurations
        /// </summary>
        /// <param name="zipPath">Zip path</param>
        /// <param name="outputDirectory">Output directory</param>
        //------------------------------------------------------------------------------
        public static void ProcessZipFile(string zipPath, string outputDirectory)
        {
            using (ZipFile zip = ZipFile.Read(zipPath))
            {
                foreach (ZipEntry e in zip)
                {
                    //not updating a.bat and a xml that may contain the models supported just the configurations and fware
                    string fileExtension = Path.GetExtension(e.FileName).ToLower();
                    // The extension is lowercased, so ".FRM" matches as well. All other entries in
                    // the package are left alone.
                    if (fileExtension == ".frm" || fileExtension == ".s19" || fileExtension == ".exe")
                    {
                        // An entry whose resolved path falls outside the output directory is
                        // logged and skipped. Allowed entries overwrite existing files without
                        // prompting.
                        if (!IsEntryInsideFolder(outputDirectory, e.FileName))
                        {
                            logger.Warn("Skipping zip entry outside of the output directory: {0}", e.FileName);
                            continue;
                        }
                        e.Extract(outputDirectory, ExtractExistingFileAction.OverwriteSilently);
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute before they are compared. With folder "C:\out", the entry
        /// "fw\a.frm" resolves to "C:\out\fw\a.frm" and passes, while "..\a.frm" resolves to
        /// "C:\a.frm" and fails. The trailing separator keeps "C:\out2\x" from matching "C:\out".
        /// An empty folder means the current directory.
        /// </summary>
        private static bool IsEntryInsideFolder(string folder, string entryName)
        {
            string baseFolder = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFolder += Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(baseFolder, entryName));
            return target.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the config file to new data folder.
        /// </summary>
        /// <param name="printer">Printer.</param>
        public static bool MoveConfigFileToNewDataFolder(IWorkbenchPrinter printer, string destinationDataFolder)
        {
            try
            {
                // Reads the configuration file path currently registered for the printer.
                string existingConfigFile = new Security(printer.InstalledName).ConfigurationFile;
                // A network printer's name ("\\server\printer") keeps its backslashes out of the path.
                var destConfigFilePath = String.Format(@"{0}\{1}_Config.xml", destinationDataFolder, printer.InstalledName.Replace('\\', '_'));
                if (!Directory.Exists(destinationDataFolder))
                    Directory.CreateDirectory(destinationDataFolder);

                // With no configuration file registered there is nothing to move, and the printer
                // is left as it is.
                if (String.IsNullOrEmpty(existingConfigFile))
                    return true;
                else if (!File.Exists(existingConfigFile) || "(Unknown)".Equals(existingConfigFile))
                {
                    // create blank file
                    XmlTextWriter xmlWriter = new XmlTextWriter(
destConfigFilePath,
Encoding.UTF8);
                    xmlWriter.Formatting = Formatting.Indented;
                    xmlWriter.WriteProcessingInstruction("xml",
                      "version='1.0' encoding='UTF-8'");

                    xmlWriter.WriteStartElement("Configurations");
                    xmlWriter.Close();

                    new Security(printer.InstalledName).ConfigurationFile = destConfigFilePath;
                    return true;
                }

                // if not already there then copy config file to data folder than update printer to point to config file in data folder.
                if (!File.Exists(destConfigFilePath))
                    File.Copy(existingConfigFile, destConfigFilePath);

                new Security(printer.InstalledName).ConfigurationFile = destConfigFilePath;
                return true;
            }
            catch (Exception)
            {
                // Any failure, such as an I/O error or an unknown printer, reports false; the
                // destination folder may already have been created by then.
                return false;
            }

        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Update supported models collection
        /// </summary>
        //------------------------------------------------------------------------------
        public void UpdateSupportedModels()
        {
            // A new list replaces the old one, so a caller holding the previous SupportedModels
            // reference does not see the rebuild. External models are also added to LoadedModels
            // through AddModel.
            SupportedModels = new List<string>();
            if (ExternalModels != null)
            { 
                foreach (var externalModel in ExternalModels)
                {
                    AddModel(externalModel);
                    if (!SupportedModels.Contains(externalModel.Name))
                        SupportedModels.Add(externalModel.Name);
                }
            }

            if (printerListModifier == PrinterListModifierEnum.Append)
            {
                var names = GetType().Assembly.GetManifestResourceNames().ToList();
                var resourceManager = new ResourceManager("Workbench.Core", GetType().Assembly);
                var configs = names.Where(n => n.Contains(".xml"));
                foreach (var config in configs)
                {
                    // Model names come from the embedded resource names:
                    // "Workbench.Core.Printers.Configurations.Model1.xml" loses the prefix and
                    // then its last four characters (".xml"), which gives "Model1". Any resource
                    // whose name contains ".xml" is expected to start with this prefix.
                    var modelNameWithoutExtension = config.Remove(0, @"Workbench.Core.Printers.Configurations.".Length);
                    var modelName = modelNameWithoutExtension.Substring(0, modelNameWithoutExtension.Length - 4);
                    SupportedModels.Add(modelName);
                }
            }
            // Sorted after both sources are merged; embedded names are added without a duplicate
            // check.
            SupportedModels.Sort();
        }

        private Dictionary<object, object> resources;
        public Dictionary<object, object> Resources
        {
            get
            {
                // Built on first access. CurrentUICulture must be set by then, because
                // GetResourceSet throws for a null culture.
                if (resources == null)
                    InitializeResources();
                return resources;
            }
        }

        public void InitializeResources()
        {
            if (resources == null)
            {
                resources = new Dictionary<object, object>();
                // The resource set is loaded when it is not yet, falling back to parent cultures as
                // the resource manager does.
                var resourceSet = Workbench.Core.Properties.Resources.ResourceManager.GetResourceSet(CurrentUICulture, true, true);
                foreach (System.Collections.DictionaryEntry resource in resourceSet)
                {
                    // Only entries with a string key and a non-null value are copied; everything
                    // else is dropped.
                    if (resource.Key != null)
                    {
                        if (resource.Value != null)
                        {
                            if (resource.Key is String)
                            {
                                resources.Add(resource.Key, resource.Value);
                            }
                        }
                    }
                }
            }
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Gets printer data
        /// </summary>
        /// <param name="printer">Printer</param>
        /// <param name="printerQuery">Printer Query</param>
        //------------------------------------------------------------------------------
        public string GetPrinterData(IWorkbenchPrinter printer, string printerQuery)
        {
            string printerData = null;
            // A shared printer is queried through its network name when it has one. Otherwise,
            // including for a shared printer with a blank network name, the installed name is
            // used.
            if (printer.Shared && !String.IsNullOrWhiteSpace(printer.NetworkName))
                printerData = PrinterHelper.GetPrinterData(printer.NetworkName, printerQuery, true);
            else
                printerData = PrinterHelper.GetPrinterData(printer.InstalledName, printerQuery, true);

            return printerData;
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Gets printer data
        /// </summary>
        /// <param name="printerName">Printer name</param>
        /// <param name="printerQuery">Printer Query</param>
        //------------------------------------------------------------------------------
        public string GetPrinterData(string printerName, string printerQuery)
        {
            string printerData = null;

            printerData = PrinterHelper.GetPrinterData(printerName, printerQuery, true);

            return printerData;
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Return printer info based on network name (in the case of a shared printer)
        /// or the installed name
        /// </summary>
        /// <param name="printer">Printer</param>
        //------------------------------------------------------------------------------
        public PrinterInfo GetPrinterInfo(IWorkbenchPrinter printer)
        {
            PrinterInfo printerInfo = null;

            // The name is chosen the same way as in GetPrinterData, so both methods address the
            // same printer.
            if (printer.Shared && !String.IsNullOrWhiteSpace(printer.NetworkName))
            {
                printerInfo = new PrinterInfo(printer.NetworkName);
            }
            else
            {
                printerInfo = new PrinterInfo(printer.InstalledName);
            }

            return printerInfo;
        }

        /// <summary>
        /// Gets a resource string by name
        /// </summary>
        /// <returns>The resource.</returns>
        /// <param name="keyName">The name of the resource you are trying to pull.</param>
        public string GetResourceValue(object keyName)
        {
            // The keys are scanned one by one and matched by their string form, and an unknown
            // name returns null instead of throwing. The value is then read with keyName itself,
            // so keyName should be the string key.
            if (Instance.Resources.Any(r => r.Key.ToString() == keyName.ToString()))
                return (string)Resources[keyName];
            else
                return null;

        }
        #endregion
    }
}
