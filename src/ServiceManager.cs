/*
 * Runs the bridge service as a process-wide singleton. Start loads the UsbBridgeService section,
 * matches connected HID devices against its filters, and starts one SymelorUsbEncoderBridge per
 * matched device. It then starts a UsbWatcher whose plug-in and plug-out events rescan the devices
 * and add or remove bridges. Every scan goes through LoadHidItems, which pairs each matched device
 * with a TcpServerProxy for its configured or default server. The plug handlers and Stop share the
 * bridge list and the device count under one lock. Start must run first, because it loads the
 * configuration and creates the watcher.
 */
using usblib.HID;
using EVVETIA.UsbEncoderBridge.Service.Config;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Management;
using System.Text;

namespace EVVETIA.UsbEncoderBridge.Service
{
    public sealed class ServiceManager
    {
        private static readonly ILog log = LogManager.GetLogger("ApiLogger");

        private UsbBridgeServiceConfigurationSection usbServiceConfig;

        /// <summary>
        /// Start fills this without the lock, but only before the watcher exists, so no plug
        /// handler can run yet.
        /// </summary>
        private List<SymelorUsbEncoderBridge> CurrentBridges;

        private UsbWatcher _usbWatcher;

        private static ServiceManager instance;

        private static object _usblock = new object();

        public static ServiceManager Instance
        {
            get { return instance ?? (instance = new ServiceManager()); }
        }
        /// <summary>
        /// Baseline device count, taken at construction and refreshed after each plug-in or
        /// completed plug-out; HasEncoderChangedConfig compares a fresh count with it.
        /// </summary>
        private int countUSBDevices = HIDManager.GetInfoSets(0, 0).Count;
        private ServiceManager()
        {
            CurrentBridges = new List<SymelorUsbEncoderBridge>();
        }

        /// <summary>
        /// With a path, that file is opened as an exe configuration; otherwise the running
        /// application's configuration is used. Throws when the section is absent or not of this
        /// type.
        /// </summary>
        private void LoadServiceConfiguration(string configFilePath = null)
        {
            if (configFilePath != null)
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = configFilePath;

                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                usbServiceConfig =
                    config.GetSection(UsbBridgeServiceConfigurationSection.SectionName) as UsbBridgeServiceConfigurationSection;
            }
            else
            {
                usbServiceConfig =
                    ConfigurationManager.GetSection(UsbBridgeServiceConfigurationSection.SectionName) as UsbBridgeServiceConfigurationSection;
            }

            if (usbServiceConfig == null)
                throw new Exception("UsbBridgeServiceConfigurationSection Not Found");
        }

        /// <summary>
        /// Collects the entries of filters whose mode is one of the two recognised values; entries
        /// under any other mode are left out.
        /// </summary>
        public List<HidInfo> GetHidInfos()
        {
            var hidInfos = new List<HidInfo>();
            if (usbServiceConfig.HidFilters.Count > 0)
            {
                foreach (HidFilterItem filter in usbServiceConfig.HidFilters)
                {
                    foreach (HidInfo hidInfo in filter.HidInputs)
                    {
                        if (filter.FetchMode == "ByVendorAndProduct" || filter.FetchMode == "BySerialNumber")
                        {
                            hidInfos.Add(hidInfo);
                        }
                    }
                }
            }
            return hidInfos;
        }

        /// <summary>
        /// Returns an empty map when there are no filters or no devices. Filters and entries are
        /// walked in configuration order, and a device already taken by an earlier entry keeps that
        /// entry's server. Example: if a device matches a vendor/product entry for server A listed
        /// before a serial entry for server B, it goes to A.
        /// </summary>
        private Dictionary<HIDInfoSet, TcpServerProxy> LoadHidItems()
        {
            var filteredHidInfoSet = new Dictionary<HIDInfoSet, TcpServerProxy>();

            if (usbServiceConfig.HidFilters.Count > 0)
            {
                var hidList = HIDManager.GetInfoSets(0, 0);
                if (hidList.Any())
                {
                    foreach (HidFilterItem filter in usbServiceConfig.HidFilters)
                    {
                        foreach (HidInfo info in filter.HidInputs)
                        {
                            var filteredHids = new List<HIDInfoSet>();
                            if (filter.FetchMode == "ByVendorAndProduct")
                            {
                                filteredHids.AddRange(hidList.Where(hi => hi.ProductID == info.ProductId && hi.VenderID == info.VendorId));
                            }
                            else if (filter.FetchMode == "BySerialNumber")
                            {
                                filteredHids.AddRange(hidList.Where(hi => hi.SerialNumber == info.SerialNumber));
                            }
                            foreach (var filteredHid in filteredHids)
                            {
                                // Duplicates are detected by DevicePath, not by the dictionary's
                                // own key comparison.
                                if (filteredHidInfoSet.Keys.All(h => h.DevicePath != filteredHid.DevicePath))
                                {
                                    var serverAddress = (string.IsNullOrEmpty(info.ServerAddress))
                                        ? usbServiceConfig.DefaultServer : info.ServerAddress;
                                    var serverPort = (info.ServerPort > 0)
                                        ? info.ServerPort : usbServiceConfig.DefaultPort;
                                    filteredHidInfoSet.Add(filteredHid, new TcpServerProxy(serverAddress, serverPort));
                                }
                            }
                        }
                    }
                }
            }
            return filteredHidInfoSet;
        }

        public void Start()
        {
            // Start always reads the application's own configuration file.
            LoadServiceConfiguration();

            log.InfoFormat("{0} Started...", usbServiceConfig.Name);

            var filteredDevices = LoadHidItems();
            if (filteredDevices.Any())
            {
                log.InfoFormat("Encoders Detected: {0}", filteredDevices.Count);
                // The TcpServerProxy built in LoadHidItems is handed to the bridge unchanged.
                CurrentBridges.AddRange(filteredDevices.Select(h => new SymelorUsbEncoderBridge()
                {
                    ServerProxy = h.Value,
                    HidProxy = new SymelorUsbEncoderProxy(h.Key)
                }));
                foreach (var bridge in CurrentBridges)
                {
                    log.InfoFormat("Starting Encoder serial:[{0}] server:[{1}:{2}]", bridge.HidProxy.SerialNumber,
                        bridge.ServerProxy.Address, bridge.ServerProxy.Port);

                    // This only queues the bridge's worker; opening the device and connecting
                    // happen on a background thread.
                    bridge.Start();
                }
            }

            // The watcher is created after the initial bridges, so plug events only ever see a
            // list that Start has finished filling.
            _usbWatcher = new UsbWatcher();
            _usbWatcher.OnUsbPluggedIn += usbWatcher_OnUsbPluggedIn;
            _usbWatcher.OnUsbPluggedOut += usbWatcher_OnUsbPluggedOut;
            _usbWatcher.RunWorkerAsync();
        }

        public void usbWatcher_OnUsbPluggedIn(object sender, EventArrivedEventArgs e)
        {
            lock (_usblock)
            {
                // Every plug-in event rescans all devices, whichever device caused it.
                var latestDevices = LoadHidItems();
                if (latestDevices.Any())
                {
                    var serialNumbers = latestDevices.Keys.Select(k => k.SerialNumber).ToList();

                    // The serial list and ElementAt(i) both enumerate the same unchanged
                    // dictionary, so index i names the same device in both. A device counts as new
                    // only when no bridge has its serial number, so two devices sharing a serial
                    // get a single bridge.
                    for (var i = 0; i < serialNumbers.Count; i++)
                    {
                        if (CurrentBridges.All(b => b.HidProxy.SerialNumber != serialNumbers[i]))
                        {
                            var hidDevice = latestDevices.ElementAt(i);

                            log.InfoFormat("New Encoder [SN:{0}] [SERVER:{1}:{2}] plugged in", hidDevice.Key.SerialNumber, 
                                hidDevice.Value.Address, hidDevice.Value.Port);
                            var currentBridge = new SymelorUsbEncoderBridge()
                            {
                                HidProxy = new SymelorUsbEncoderProxy(hidDevice.Key),
                                ServerProxy = hidDevice.Value
                            };

                            CurrentBridges.Add(currentBridge);
                            currentBridge.Start();
                        }
                    }
                }
                countUSBDevices = HIDManager.GetInfoSets(0, 0).Count;
                log.DebugFormat("Usb Device Plugged in: {0} Total Bridges", CurrentBridges.Count);
            }
        }

        public void usbWatcher_OnUsbPluggedOut(object sender, EventArrivedEventArgs e)
        {
            lock (_usblock)
            {
                var latestDevices = LoadHidItems();
                var serialNumbers = latestDevices.Keys.Select(k => k.SerialNumber).ToList();

                var encoderPluggedOff = HasEncoderPluggedOff(latestDevices);

                var encoderChangedConfig = HasEncoderChangedConfig(latestDevices);

                // Returns without any change unless the scan finds fewer matched devices than
                // bridges, or the same number of matched devices with the total device count
                // unchanged since the last baseline. The two cases exclude each other, since one
                // needs fewer devices and the other an equal number. An early return also skips
                // the baseline refresh below.
                if (!(encoderPluggedOff || encoderChangedConfig)) return;

                if (CurrentBridges.Any())
                {
                    for (var i = 0; i < CurrentBridges.Count; i++)
                    {
                        // On an unplug, bridges whose serial is no longer found are removed. On a
                        // same-count event, bridges whose serial is still present are removed.
                        // Example: 3 bridges but 2 matched devices removes the bridge whose serial
                        // is missing.
                        if (HasEncoderChangedConfigOrPluggedOff(encoderChangedConfig, serialNumbers, i, encoderPluggedOff))
                        {
                            log.InfoFormat("Encoder [SN:{0}] successfully removed", CurrentBridges[i].HidProxy.SerialNumber);
                            var removedBridge = CurrentBridges[i];
                            removedBridge.Stop();
                            // The bridge leaves the list before Dispose, which calls the bridge's
                            // Stop again.
                            CurrentBridges.RemoveAt(i);
                            removedBridge.Dispose();
                            // Steps back so the bridge that shifted into slot i is checked next.
                            i--;
                        }
                    }
                }

                countUSBDevices = HIDManager.GetInfoSets(0, 0).Count;
                log.DebugFormat("Usb Device Plugged out: {0} Remaining Bridges", CurrentBridges.Count);
            }
        }

        private bool HasEncoderChangedConfigOrPluggedOff(bool encoderChangedConfig, List<string> serialNumbers, int i, bool encoderPluggedOff)
        {
            return (encoderChangedConfig && serialNumbers.Contains(CurrentBridges[i].HidProxy.SerialNumber))
                                    || (encoderPluggedOff && !serialNumbers.Contains(CurrentBridges[i].HidProxy.SerialNumber));
        }

        private bool HasEncoderChangedConfig(Dictionary<HIDInfoSet, TcpServerProxy> latestDevices)
        {
            return latestDevices.Count == CurrentBridges.Count &&
                countUSBDevices == HIDManager.GetInfoSets(0, 0).Count;
        }

        private bool HasEncoderPluggedOff(Dictionary<HIDInfoSet, TcpServerProxy> latestDevices)
        {
            return latestDevices.Count < CurrentBridges.Count;
        }

        public void Stop()
        {
            log.Info("Stopping Service....");
            // CancelAsync only requests cancellation. Taking the lock afterwards lets a handler
            // already running finish before the bridges are disposed.
            _usbWatcher.CancelAsync();
            lock (_usblock)
            {
                foreach (var bridge in CurrentBridges)
                {
                    // Dispose stops each bridge itself, so no separate Stop call is made here.
                    bridge.Dispose();
                }
                CurrentBridges.Clear();
            }
        }

        public void Dispose()
        {
            var current = instance;
            instance = null;
            if (current != null)
            {
                current.Dispose();
            }
        }
    }
}
