/*
 * Declares the contract for one printer as the workbench sees it: names, connection type and
 * state, supplies and sensors with their update timestamps, installed options and encoders, EEPROM
 * and advanced settings, and actions such as cleaning, erasing cards, pressing panel buttons and
 * reading the display. The load methods fill components, supplies, sensors, settings and the card
 * count, and LoadSupplies and LoadSensors take update intervals.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;

using Workbench.Core.Enums;
using Workbench.Core.Printers.Components;

namespace Workbench.Core.Printers
{
    public interface IWorkbenchPrinter
    {
        string InstalledName { get; set; }
        string NetworkName { get; set; }
        DateTime LastSupplyUpdate { get; set; }
        DateTime LastSensorUpdate { get; set; }
        DateTime LastSuccessfulConnection { get; set; }
        PrinterConnectionState ConnectionState { get; set; }
        bool SelectedWorkbenchPrinter { get; set; }
        /// <summary>
        /// Connected is the only property here with just a getter, so callers cannot set it the way
        /// they set WasConnected.
        /// </summary>
        bool Connected { get; }
        bool WasConnected { get; set; }
        bool InformedOfDiscconnect { get; set; }
        bool Shared { get; set; }
        bool FromWBService { get; set; }
        bool Updating { get; set; }
        bool ComponentsLoaded { get; set; }
        Firmware Firmware { get; set; }
        Laminator Laminator { get; set; }
        Ribbon Ribbon { get; set; }
        Film Film { get; set; }
        PrinterConnectionType ConnectionType { get; set; }
        List<Sensor> Sensors { get; set; }
        List<AdvancedSetting> AdvancedSettings { get; set; }
        List<AdvancedSetting> CurrentSettings { get; set; }
        [XmlIgnore]
        Model Model { get; set; }
        [XmlIgnore]
        Password Password { get; set; }
        bool ConnectionCheckInProgress { get; set; }
        int PrinterUpdateInterval { get; set; }
        int CardCount { get; set; }
        string COMSDKVersion { get; set; }
        string CurrentEEPROMSettings { get; set; }
        string DefaultEEPROMSettings { get; set; }
        string DriverVersion { get; set; }
        bool HasFlipper { get; set; }
        bool HasLamination { get; set; }
        bool HasMagneticEncoding { get; set; }
        bool HasSmartCard { get; set; }
        bool HasMifare { get; set; }
        bool HasProx { get; set; }
        bool HasiClass { get; set; }
        string LCDInfo { get; set; }
        string SDKVersion { get; set; }
        string SerialNumber { get; set; }
        bool Has600DPIHeader { get; set; }
        int NumberOfCardsToErase { get; set; }

        void UpdatePrinter();
        void Clean();
        void UpdatePrinter(bool force);
        void CheckConnection(int timeout);
        /// <summary>
        /// EraseCards erases one card when no count is given; NumberOfCardsToErase is a separate
        /// property that this signature does not read.
        /// </summary>
        void EraseCards(int cardsToErase = 1);
        void PressButton(PrinterButton button);
        bool SetAdvancedSettings();
        /// <summary>
        /// SetAdvancedSettingsToDefaults takes eeLevel, defaulting to 1, and like
        /// SetAdvancedSettings it reports success as a bool.
        /// </summary>
        bool SetAdvancedSettingsToDefaults(int eeLevel = 1);
        /// <summary>
        /// The front panel can be read as text through GetLEDText or as a bitmap through
        /// GetLCDImage.
        /// </summary>
        string GetLEDText();
        Bitmap GetLCDImage();
        string GetDevModeXML();
        void LoadAdvancedSettings();
        bool LoadCardCount();
        bool HasEncoders();
        void LoadComponents();
        void LoadSupplies(int supplyUpdateInterval);
        void LoadSensors(int sensorUpdateInterval);
    }
}
