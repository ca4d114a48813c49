/*
 * Backs a WLAN configuration screen: a background loop scans the local Wi-Fi interfaces and keeps
 * WiFiList in step, while bound properties collect a security type, SSID, password and username
 * and keep a StateEnum per field for the view. Choosing a security type sets a selection code,
 * which decides the fields CredentialsFilledIn requires and the device commands SaveWiFiSettings
 * sends. WriteCommand only validates and sends a WlanWriteMessage; SaveWiFiSettings, given a
 * HidDevice, runs unlock, selection, SSID, password and username writes in order on a worker task,
 * then resets and locks. Many setters cascade: a new SSID clears both password fields and a new
 * password clears its confirmation, so the order of assignments matters. A ShutdownMessage stops
 * the progress timer and the scan loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Jaldalix.CarefitPro.Common.Messages;
using Jaldalix.CarefitPro.Common.Models;
using Jaldalix.CarefitPro.Common.Services;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using HidSharp;
using NativeWifi;
using NLog;
using Caliburn.Micro;
using System.Windows;

namespace Jaldalix.CarefitPro.Common.ViewModels
{
    /// <summary>
    /// View model for the WLAN configuration
    /// </summary>
    public class WlanViewModel : ViewModelBase
    {
        /// <summary>
        /// Pause between scan rounds; together with ScanWaitTimeMs it forms the 31,000 ms cycle
        /// that the progress bar is scaled to.
        /// </summary>
        private const int ScanIntervalMs = 30000;
        /// <summary>
        /// Wait after requesting a scan, before the network list is read from that interface.
        /// </summary>
        private const int ScanWaitTimeMs = 1000;
        /// <summary>
        /// Tick period of _scanProgressTimer; each tick adds one to _scanProgressTickCounter.
        /// </summary>
        private const int ScanProgressPeriodMs = 1000;

        /// <summary>
        ///  Used for logging values
        /// </summary>
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaced only once, through the WiFiList setter in the constructor; after that the scan
        /// loop edits this same instance on the UI thread.
        /// </summary>
        private ObservableCollection<string> _wiFiList;
        //----------------------------------------------------------------------
        //Wifi Config 
        private bool _WiFiModuleEnabled = true;
        private bool _WiFiModuleConfigSupported = true;
        private bool _CcuFirmwareCompatible = true;
        private string _sSID;
        private string _password;
        private string _passwordConfirmation;
        private string _username;
        private string _anonUsername;
        private string _status;
        /// <summary>
        /// Native Wi-Fi client whose Interfaces the scan loop walks in every round.
        /// </summary>
        private readonly WlanClient _client;
        private string _selectedNetwork;
        private bool _passwordIsHidden;
        /// <summary>
        /// Reset by the scan thread and incremented by the dispatcher timer, both through
        /// Interlocked; read to compute WlanScanProgressValue.
        /// </summary>
        private int _scanProgressTickCounter;
        private double _scanProgressValue;
        private bool _isWritingData;
        private StateEnum _lastWriteState;

        /// <summary>
        /// Carries every HID read and write made by GetStatus and SaveWiFiSettings.
        /// </summary>
        private readonly DeviceService _deviceService;
        private readonly DispatcherTimer _scanProgressTimer;
        /// <summary>
        /// Cancelled by OnShutdownMessage; it ends the scan loop and is also passed to the save
        /// task.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Its token is checked before the SSID, password and username writes in SaveWiFiSettings.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSourceHID;
        private readonly CancellationToken _cancellationTokenHID;
        private bool _usernameEnabled;
        /// <summary>
        /// Starts as NotSupported and becomes Undefined or Ok once WiFiModuleConfig or Username is
        /// set.
        /// </summary>
        private StateEnum _usernameState = StateEnum.NotSupported;
        private StateEnum _ssidState;
        private StateEnum _passwordState;
        private bool _passwordErrorTextState;
        private string _securityTypeString;
        private bool _writeEnable;
        private int _indexSelected = -1;
        /// <summary>
        /// Null until a security type is selected; then "1" for Wi-Fi Disabled, "3" for WPA2 PSK or
        /// "4" for WPA2 ENT MSCHAP. It picks the required fields in CredentialsFilledIn and the
        /// commands sent by SaveWiFiSettings.
        /// </summary>
        private string WifiSelectionCode;
        private const string WIFI_MODULE_ENABLED = "1";
        private const string WIFI_MODULE_DISABLED = "2";
        /// <summary>
        /// Put in front of UNLOCK_SECONDS to form the payload of the CCU unlock write in
        /// SaveWiFiSettings.
        /// </summary>
        private const string UNLOCK_MAGIC = "U4f8g$k:";
        private const string UNLOCK_SECONDS = "0030";

        /// <summary>
        /// Initializes a new instance of the <see cref="WlanViewModel" /> class.
        /// </summary>
        /// <param name="deviceService"></param>
        public WlanViewModel(DeviceService deviceService)
            : base(deviceService)
        {
            _deviceService = deviceService;

            // The backing fields are set directly, so none of the cascading setters run here;
            // _passwordConfirmation stays null until it is first assigned.
            _sSID = "";
            _password = "";
            _username = "";
            
            TogglePasswordHideCommand = new RelayCommand(TogglePasswordHideExecute, false);
            WriteCommand = new RelayCommand(WriteCommandExecute, false);
            WiFiList = new ObservableCollection<string>();

            // Created before the scan task starts, since that task reads _client.Interfaces
            // straight away.
            _client = new WlanClient();
            EnableWiFiCommand = new RelayCommand(EnableWiFiExecute, false);
            DisableWiFiCommand = new RelayCommand(DisableWiFiExecute, false);
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            // The token only keeps the task from starting if it is already cancelled; once
            // running, the loop polls IsCancellationRequested itself.
            Task.Run(() => WlanScannerWorkerThread(), _cancellationToken);
            _cancellationTokenSourceHID = new CancellationTokenSource();
            _cancellationTokenHID = _cancellationTokenSourceHID.Token;
            // Ticks run on the dispatcher of the constructing thread, which is the UI thread only
            // when the view model is built there.
            _scanProgressTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(ScanProgressPeriodMs), DispatcherPriority.Normal, OnWlanScanProgressExpired, Dispatcher.CurrentDispatcher);
            _scanProgressTimer.Start();
            // ShutdownMessage stops scanning; DeviceReadinessChangedMessage refreshes WriteCommand
            // and clears LastWriteState.
            Messenger.Default.Register<ShutdownMessage>(this, OnShutdownMessage);
            Messenger.Default.Register<DeviceReadinessChangedMessage>(this, OnDeviceReadinessChangedMessage);
            // Set through the property so a PasswordErrorText change is raised; its getter, when
            // read, derives PasswordState from the still empty password.
            PasswordIsHidden = true;

        }

        /// <summary>
        ///  ObservableCollection containing the SSID of available WiFi networks
        /// </summary>
        public ObservableCollection<string> WiFiList
        {
            get
            {
                return _wiFiList;
            }
            set
            {
                _wiFiList = value;
                RaisePropertyChanged("WiFiList");
            }
        }

        /// <summary>
        ///  Selected SSID from the available WiFi networks
        /// </summary>
        public string SelectedNetwork
        {
            get { return _selectedNetwork; }
            set
            {
                _selectedNetwork = value;
                // Assigning SSID here also clears both password fields; the null assigned by
                // SelectedWifiType yields an Undefined SSIDState.
                SSID = value;
                RaisePropertyChanged(() => SelectedNetwork);
            }
        }

        /// <summary>
        ///  Service Set for Identifier (SSID) for the WiFi network 
        /// </summary>
        public string SSID
        {
            get { return _sSID; }
            set
            {
                // Null and "" both give Undefined; any other text, even one made only of spaces,
                // gives Ok.
                _sSID = value;

                if (string.IsNullOrEmpty(value))
                {
                    SSIDState = StateEnum.Undefined;
                }
                else
                {
                    SSIDState = StateEnum.Ok;
                }
                RaisePropertyChanged(() => SSID);
                RaisePropertyChanged(() => SSIDState);
                // Any SSID assignment, even of the same value, discards both password fields and
                // the last write result.
                Password = "";
                PasswordConfirmation = "";
                LastWriteState = StateEnum.Undefined;
                // Sent on every edit, like the Password, PasswordConfirmation and UsernameEnabled
                // setters.
                Messenger.Default.Send(new WidgetsCleanupMessage());
            }
        }

        /// <summary>
        ///  State of the SSID Widget ( Undefined, Ok, Missing etc. )
        /// </summary>
        public StateEnum SSIDState
        {
            get { return _ssidState; }
            set
            {
                _ssidState = value;
                RaisePropertyChanged(() => SSIDState);
            }
        }

        /// <summary>
        ///  Password for the WiFi network 
        /// </summary>
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                RaisePropertyChanged(() => Password);
                // When bindings re-read PasswordErrorText, its getter updates PasswordState and
                // PasswordErrorTextState.
                RaisePropertyChanged(() => PasswordErrorText);
                // A changed password always discards the confirmation, so the user has to confirm
                // it again.
                PasswordConfirmation = "";
                LastWriteState = StateEnum.Undefined;
                Messenger.Default.Send(new WidgetsCleanupMessage());
            }
        }

        /// <summary>
        ///  Password confirmation ( Must match password )
        /// </summary>
        public string PasswordConfirmation
        {
            get { return _passwordConfirmation; }
            set
            {
                _passwordConfirmation = value;
                RaisePropertyChanged(() => PasswordConfirmation);
                RaisePropertyChanged(() => PasswordErrorText);
                LastWriteState = StateEnum.Undefined;
                Messenger.Default.Send(new WidgetsCleanupMessage());
            }
        }

        /// <summary>
        ///  Flag to enable or hide the password input
        /// </summary>
        public bool PasswordIsHidden
        {
            get { return _passwordIsHidden; }
            set
            {
                _passwordIsHidden = value;
                RaisePropertyChanged(() => PasswordIsHidden);
                // Toggling visibility changes the validation: with the password shown, a non-empty
                // password counts as Ok without any confirmation.
                RaisePropertyChanged(() => PasswordErrorText);
            }
        }

        /// <summary>
        ///  Flag to enable or hide the username input
        /// </summary>
        public bool UsernameEnabled
        {
            get { return _usernameEnabled; }
            set
            {
                _usernameEnabled = value;
                RaisePropertyChanged(() => UsernameEnabled);
                Messenger.Default.Send(new WidgetsCleanupMessage());
            }
        }

        /// <summary>
        ///  Command to enable the WiFi module
        /// </summary>
        public RelayCommand EnableWiFiCommand { get; set; }

        /// <summary>
        /// Goes through the full WiFiModuleConfig setter, which clears every credential field.
        /// </summary>
        private void EnableWiFiExecute()
        {
            WiFiModuleConfig = true;
        }

        /// <summary>
        ///  Command to disable the WiFi module
        /// </summary>
        public RelayCommand DisableWiFiCommand { get; set; }

        private void DisableWiFiExecute()
        {
            WiFiModuleConfig = false;
        }

        /// <summary>
        /// Setting this resets SSID, both passwords, username and the last write state, then forces
        /// the three field states: Undefined when enabled, NotSupported when disabled. It is set by
        /// the security-type selection and by CcuFirmwareCompatible.
        /// </summary>
        public bool WiFiModuleConfig
        {
            get { return _WiFiModuleEnabled; }
            set
            {
                Logger.Info("WiFi Module Config = '" + value + "'");
                _WiFiModuleEnabled = value;
                RaisePropertyChanged(() => WiFiModuleConfig);
                // The SSID setter leaves SSIDState as Undefined here; the branch below then sets
                // the final value.
                SSID = "";
                Password = "";
                PasswordConfirmation = "";
                Username = "";
                LastWriteState = StateEnum.Undefined;

                Messenger.Default.Send(new WidgetsCleanupMessage());

                if (value)
                {
                    PasswordState = StateEnum.Undefined;
                    SSIDState = StateEnum.Undefined;
                    UsernameState = StateEnum.Undefined;
                }
                else
                {
                    PasswordState = StateEnum.NotSupported;
                    SSIDState = StateEnum.NotSupported;
                    UsernameState = StateEnum.NotSupported;
                }
            }
        }

        public bool WiFiModuleConfigSupported
        {
            get { return _WiFiModuleConfigSupported; }
            set
            {
                Logger.Info("WiFi Module Config Supported = '" + value + "'");
                _WiFiModuleConfigSupported = value;
                RaisePropertyChanged(() => WiFiModuleConfigSupported);
            }
        }

        public bool CcuFirmwareCompatible
        {
            get { return _CcuFirmwareCompatible; }
            set
            {
                Logger.Info("CCU Firmware Compatibility = '" + value + "'");
                _CcuFirmwareCompatible = value;
                // Compatible firmware leaves the module state alone only when a security type has
                // already been chosen; before the first choice _securityTypeString is null and the
                // module is switched off as well.
                if (!value)
                {
                    WiFiModuleConfig = false;
                }
                else if (_securityTypeString == null)
                {
                    WiFiModuleConfig = false;
                }
                
                

                RaisePropertyChanged(() => CcuFirmwareCompatible);
            }
        }

        /// <summary>
        ///  Write data to the device
        /// </summary>
        public bool WriteEnable
        {
            get { return _writeEnable; }
            set
            {
                _writeEnable = value;
                RaisePropertyChanged(() => WriteEnable);
            }
        }

        /// <summary>
        /// Progress value of the WLAN refresh.
        /// </summary>
        public double WlanScanProgressValue
        {
            get { return _scanProgressValue; }
            set
            {
                _scanProgressValue = value;
                RaisePropertyChanged(() => WlanScanProgressValue);
            }
        }

        /// <summary>
        ///  Flag to enable or hide the passwordErrorText
        /// </summary>
        public bool PasswordErrorTextState
        {
            get { return _passwordErrorTextState; }
            set
            {
                _passwordErrorTextState = value;
                RaisePropertyChanged(() => PasswordErrorTextState);
            }
        }

        /// <summary>
        ///  Error text for the password input
        /// </summary>
        public string PasswordErrorText
        {
            // Reading this getter has side effects: it sets PasswordState and
            // PasswordErrorTextState. Example: hidden, Password "abc" and confirmation "abd" give
            // Error and "Passwords don't match"; with the password shown the same input gives Ok
            // and "".
            get
            {
                if (PasswordIsHidden)
                {
                    if (string.IsNullOrEmpty(Password))
                    {
                        PasswordState = StateEnum.Undefined;
                        PasswordErrorTextState = false;
                        return "Please enter password";
                    }
                    if (Password != PasswordConfirmation)
                    {
                        PasswordState = StateEnum.Error;
                        PasswordErrorTextState = true;
                        return "Passwords don't match";
                    }
                    
                }
                else
                {
                    if (string.IsNullOrEmpty(Password))
                    {
                        PasswordState = StateEnum.Undefined;
                        PasswordErrorTextState = false;
                        return "";
                    }
                }
                // Every path that gets here ends in Ok with no error text.
                PasswordState = StateEnum.Ok;
                PasswordErrorTextState = false;
                return "";
            }
        }

        /// <summary>
        ///  State of the Password Widget ( Undefined, Ok, Error )
        /// </summary>
        public StateEnum PasswordState
        {
            get { return _passwordState; }
            set
            {
                _passwordState = value;
                RaisePropertyChanged(() => PasswordState);
            }
        }

        public StateEnum UsernameState
        {
            get { return _usernameState; }
            set
            {
                _usernameState = value;
                RaisePropertyChanged(() => UsernameState);
            }
        }

        /// <summary>
        /// CcuFirmwareCompatible reads the backing field to tell whether a type has been chosen
        /// yet.
        /// </summary>
        public string SecurityTypeString
        {
            get { return _securityTypeString; }
            set
            {
                _securityTypeString = value;
                RaisePropertyChanged(() => SecurityTypeString);
            }
        }

        /// <summary>
        /// Is the UI currently writing data to the device
        /// </summary>
        public bool IsWritingData
        {
            get { return _isWritingData; }
            set
            {
                _isWritingData = value;
                RaisePropertyChanged(() => IsWritingData);
            }
        }
        /// <summary>
        /// What was the last write to the device
        /// </summary>
        public StateEnum LastWriteState
        {
            get { return _lastWriteState; }
            set
            {
                _lastWriteState = value;
                RaisePropertyChanged(() => LastWriteState);
            }
        }

        private WifiTypeModel _selectedWifiType;

        private BindableCollection<WifiTypeModel> _wifiOptions;
        /// <summary>
        /// User selected service type 
        /// </summary>
        public WifiTypeModel SelectedWifiType
        {
            get { return _selectedWifiType; }
            // Order matters: EnableWiFiExecute and DisableWiFiExecute run the WiFiModuleConfig
            // setter, which resets the field states, and the username fields are then overwritten
            // directly and announced only by the RaisePropertyChanged calls after the branches.
            set
            {
                if (value != null)
                {
                    _selectedWifiType = value;
                    // Only this field is assigned, so no SecurityTypeString change notification is
                    // raised. On a null selection the previous string is kept, and it is still
                    // null before the first selection, so none of the checks below match.
                    _securityTypeString = _selectedWifiType.WifiType;
                    Logger.Info("WiFi Type = '" + _selectedWifiType.WifiType + "'");
                }
                else
                {
                    // A null selection clears the username but keeps the previous type string, so
                    // the matching branch below runs again for that earlier type.
                    Username = "";
                    RaisePropertyChanged(() => Username);
                }
                RaisePropertyChanged(() => SelectedWifiType);

                if (_securityTypeString == "Wi-Fi Disabled")
                {

                    DisableWiFiExecute();
                    // Fields are written instead of properties, so no WidgetsCleanupMessage is
                    // sent for them; the calls after the branches raise UsernameEnabled and
                    // UsernameState.
                    _usernameEnabled = false;
                    _usernameState = StateEnum.NotSupported;
                    WifiSelectionCode = "1";
                    _username = "";
                    RaisePropertyChanged(() => Username);
                }
                else if (_securityTypeString == "WPA2 PSK")
                {
                    EnableWiFiExecute();
                    _usernameEnabled = false;
                    _usernameState = StateEnum.NotSupported;
                    _username = "";
                    WifiSelectionCode = "3";
                    RaisePropertyChanged(() => Username);
                }
                else if (_securityTypeString == "WPA2 ENT MSCHAP")
                {
                    // UsernameState stays Undefined from WiFiModuleConfig(true), so it turns Ok
                    // only once a username is entered.
                    EnableWiFiExecute();
                    _usernameEnabled = true;
                    WifiSelectionCode = "4";
                }

                // Clearing the network goes through SSID, which empties both password fields and
                // leaves SSIDState Undefined after every type change.
                SelectedNetwork = null;
                RaisePropertyChanged(() => SelectedNetwork);
                RaisePropertyChanged(() => UsernameEnabled);
                RaisePropertyChanged(() => UsernameState);

                // Set after any selection, a null one included; nothing in the setter sets it back
                // to false.
                WriteEnable = true;

            }
        }

        /// <summary>
        /// Index of the selected item 
        /// </summary>
        public int IndexSelected
        {
            get { return _indexSelected; }
            set
            {
                _indexSelected = value;
                RaisePropertyChanged(() => IndexSelected);
            }
        }
        /// <summary>
        /// A non-empty value is required for code "4" by CredentialsFilledIn and is sent by
        /// SaveWiFiSettings; empty gives Undefined, anything else Ok.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                Logger.Info("Username = '" + _username + "'");
                if (string.IsNullOrEmpty(value))
                {
                    UsernameState = StateEnum.Undefined;
                    RaisePropertyChanged(() => Username);
                }
                else
                {
                    UsernameState = StateEnum.Ok;
                    RaisePropertyChanged(() => Username);
                    RaisePropertyChanged(() => UsernameState);
                }
            }
        }

        /// <summary>
        /// Shares UsernameState with Username, so setting either one overrides the state the other
        /// left.
        /// </summary>
        public string AnonUsername
        {
            get { return _anonUsername; }
            set
            {
                _anonUsername = value;
                Logger.Info("Anon Username = '" + _anonUsername + "'");
                if (string.IsNullOrEmpty(value))
                {
                    UsernameState = StateEnum.Undefined;
                }
                else
                {
                    UsernameState = StateEnum.Ok;
                    RaisePropertyChanged(() => AnonUsername);
                    RaisePropertyChanged(() => UsernameState);
                }
            }
        }

        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                RaisePropertyChanged(() => Status);
            }
        }

        public BindableCollection<WifiTypeModel> WifiOptions
        {
            get { return _wifiOptions; }
            set
            {
                _wifiOptions = value;
                RaisePropertyChanged(() => WifiOptions);
            }
        }
        
        /// <summary>
        /// Toggles the visibility State of the password widget
        /// </summary>
        public RelayCommand TogglePasswordHideCommand { get; set; }

        private void TogglePasswordHideExecute()
        {
            PasswordIsHidden = !PasswordIsHidden;
        }

        /// <summary>
        /// Write data to device
        /// </summary>
        public RelayCommand WriteCommand { get; set; }


        /// <summary>
        /// Only validates and posts a WlanWriteMessage; the device writes themselves happen in
        /// SaveWiFiSettings.
        /// </summary>
        private void WriteCommandExecute()
        {
            // WifiSelectionCode is null until a security type has been selected, and
            // CredentialsFilledIn then returns false.
            if(CredentialsFilledIn(WifiSelectionCode))
                Messenger.Default.Send(new WlanWriteMessage());
        }

        /// <summary>
        /// The scan loop sees the cancellation only at the top of its next round, after its current
        /// sleep, so it can keep running for about 31 seconds.
        /// </summary>
        private void OnShutdownMessage(ShutdownMessage obj)
        {
            _scanProgressTimer.Stop();
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Runs on a thread-pool task for the life of the view model. Each round collects the
        /// unique non-empty SSIDs of all interfaces into a set, then merges that set into WiFiList
        /// on the UI thread.
        /// </summary>
        private void WlanScannerWorkerThread()
        {
            var tmpWiFiList = new HashSet<string>();

            while (!_cancellationToken.IsCancellationRequested)
            {
                // The set is reused across rounds; starting each round empty lets networks that
                // disappeared drop out of the list.
                tmpWiFiList.Clear();
                foreach (var wlanInterface in _client.Interfaces)
                {
                    // A failure on one interface is logged and the remaining interfaces are still
                    // scanned in the same round.
                    try
                    {
                        wlanInterface.Scan();
                        // Reset right after each scan request, so the progress bar restarts once
                        // per interface in every round.
                        Interlocked.Exchange(ref _scanProgressTickCounter, 0);
                        // Scan only requests a scan; the pause gives it time before the results
                        // are read.
                        Thread.Sleep(ScanWaitTimeMs);

                        var bssNetworks = wlanInterface.GetAvailableNetworkList(0);
                        foreach (var network in bssNetworks)
                        {
                            var ssid = GetStringForSSID(network.dot11Ssid);
                            // Several entries can carry the same SSID; the set keeps one of them,
                            // and entries whose name decodes to empty are skipped.
                            if (!string.IsNullOrEmpty(ssid) && !tmpWiFiList.Contains(ssid))
                                tmpWiFiList.Add(ssid);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
                // RunAsync posts the merge to the UI thread and does not wait, so the loop goes
                // straight on to its sleep.
                DispatcherHelper.RunAsync(() =>
                {
                    //Remove old ssid
                    for (var i = WiFiList.Count - 1; i >= 0; i--)
                    {
                        // Walking from the end keeps the remaining indices valid after RemoveAt.
                        // Example: list [A, B, C] and set {B}: C at index 2 is removed, B kept, A
                        // at index 0 removed.
                        if (!tmpWiFiList.Contains(WiFiList[i]))
                            WiFiList.RemoveAt(i);
                    }
                    //add new ssid
                    foreach (var wifi in tmpWiFiList.ToList())
                    {
                        // Only missing names are appended, so entries still present keep their
                        // place and a bound selection is not replaced.
                        if (!WiFiList.Contains(wifi))
                            WiFiList.Add(wifi);
                    }
                });
                // Cancellation is only checked after this sleep ends.
                Thread.Sleep(ScanIntervalMs);
            }
        }

        private void OnWlanScanProgressExpired(object sender, EventArgs e)
        {
            // Percent of one 31,000 ms cycle: counter * 1000 * 100 / 31000. After 10 ticks that is
            // about 32.3, at 31 ticks it is 100; the counter has no upper bound, so without a
            // reset the value keeps rising past 100.
            WlanScanProgressValue = _scanProgressTickCounter * ScanProgressPeriodMs * 100d / (ScanIntervalMs + ScanWaitTimeMs);
            // Incremented after the value is computed, so the first tick after a reset shows 0.
            Interlocked.Increment(ref _scanProgressTickCounter);
        }

        private static string GetStringForSSID(Wlan.Dot11Ssid ssid)
        {
            // Only the first SSIDLength bytes of the buffer are decoded, one byte per character in
            // Latin-1, and leading and trailing spaces are trimmed.
            return enc.GetString(ssid.SSID, 0, (int) ssid.SSIDLength).Trim(' ');
        }

        /// <summary>
        /// Get the current status 
        /// </summary>
        public void GetStatus(HidDevice device)
        {
            // _status is passed by reference, so anything ReadData stores lands straight in the
            // field without running the Status setter or raising a change.
            _deviceService.ReadData(device, DeviceService.CommandType.ReadWifiStatus, ref _status);
        }

        /// <summary>
        /// Save wifi settings.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public async Task<bool> SaveWiFiSettings(HidDevice device)
        {
            // A null device returns false without touching IsWritingData or LastWriteState.
            if (device != null)
            {
                IsWritingData = true;
                LastWriteState = StateEnum.Undefined;
                // Unlock payload: the magic prefix followed by the four-character seconds text.
                var UnlockData = UNLOCK_MAGIC + UNLOCK_SECONDS;
                bool SSID_Write_Success = false;
                bool Password_Write_Success = false;


                // Steps run strictly in order, each only after the previous one succeeded: unlock,
                // selection code, SSID, password, username. The token passed here only stops the
                // task from starting after a shutdown.
                bool result = await Task.Run(() =>
                {
                    if (!_deviceService.WriteData(device, DeviceService.CommandType.WriteUnlockCcu, UnlockData))
                    {
                        Logger.Info("Could not unlock CCU");
                        return false;
                    }
                    Logger.Info(string.Format("Writing Selected Wifi Type '{0}'. Device='{1}'", WifiSelectionCode, device));
                    if (_deviceService.WriteData(device, DeviceService.CommandType.WriteWifiConnectSelection, WifiSelectionCode))
                    {
                        Logger.Info("Wifi Selection Type successfully saved");
                        // With no SSID, as after Wi-Fi Disabled where the SSID is cleared, the
                        // write succeeds right after the selection code.
                        if (string.IsNullOrEmpty(SSID))
                        {
                            return true;
                        }
                        // If the HID token is cancelled at this or a later check, the step is
                        // skipped and false is returned through the enclosing step's failure log.
                        if (!_cancellationTokenHID.IsCancellationRequested)
                        {
                            Logger.Info(string.Format("Writing SSID '{0}'. Device='{1}'", SSID, device));
                            // Code "4" uses the enterprise SSID and password commands; every other
                            // code uses the regular ones.
                            if (WifiSelectionCode.Equals("4"))
                            {
                                // SSID and password are sent as Latin-1 bytes with surrounding
                                // spaces trimmed; the username later goes through WriteData as a
                                // string.
                                SSID_Write_Success = _deviceService.WriteDataRaw(device, DeviceService.CommandType.WriteEntWifiSSID, enc.GetBytes(SSID.Trim(' ')));

                            }
                            else
                            {
                                SSID_Write_Success = _deviceService.WriteDataRaw(device, DeviceService.CommandType.WriteSSID, enc.GetBytes(SSID.Trim(' ')));
                            }

                            if (SSID_Write_Success)
                            {
                                Logger.Info("SSID successfully saved");
                                if (!_cancellationTokenHID.IsCancellationRequested)
                                {
                                    Logger.Info("Writing password");

                                    if (WifiSelectionCode.Equals("4"))
                                    {
                                        Password_Write_Success = _deviceService.WriteDataRaw(device, DeviceService.CommandType.WriteEntWifiPassword, enc.GetBytes(Password.Trim(' ')));
                                    }
                                    else
                                    {
                                        Password_Write_Success = _deviceService.WriteDataRaw(device, DeviceService.CommandType.WriteSSIDPassword, enc.GetBytes(Password.Trim(' ')));
                                    }

                                    if (Password_Write_Success)
                                    {
                                        Logger.Info("Password successfully saved");
                                        // PSK with no username ends here; code "4", or code "3"
                                        // with a username, goes on to the username write.
                                        if (string.IsNullOrEmpty(Username) && WifiSelectionCode.Equals("3"))
                                        {
                                            return true;
                                        }
                                        if (!_cancellationTokenHID.IsCancellationRequested)
                                        {
                                            Logger.Info("Writing username");
                                            if (_deviceService.WriteData(device, DeviceService.CommandType.WriteWifiUsername, Username))
                                            {
                                                Logger.Info("Username successfully saved");
                                                return true;
                                            }

                                            Logger.Info(string.Format("Failed to save username. Device='{0}'", device));
                                            return false;

                                        }
                                    }
                                    Logger.Info(string.Format("Failed to save password. Device='{0}'", device));
                                    return false;
                                }
                            }
                            Logger.Info(string.Format("Failed to save SSID '{0}'. Device='{1}'", SSID, device));
                            return false;

                        }
                    }
                    Logger.Info(string.Format("Failed to save Wifi Selection Type '{0}'. Device='{1}'", WifiSelectionCode, device));
                    return false;
                }, _cancellationToken);

                // Set back on the awaiting context, before the reset and lock writes.
                LastWriteState = result ? StateEnum.Ok : StateEnum.Error;
                IsWritingData = false;
                // Reset and lock are sent whatever the result, even after a failed unlock; their
                // outcome is only logged and does not change the return value.
                if (_deviceService.WriteData(device, DeviceService.CommandType.WriteResetWifi, "D1fsg$w:"))
                {
                    Logger.Info("Wifi Reset");

                }
                if (_deviceService.WriteData(device, DeviceService.CommandType.WriteLockCcu, ""))
                {
                    Logger.Info("CCU Locked");
                }
                
                return result;
            }
            return false;
        }

        /// <summary>
        /// Messenger delivery runs on the sender's thread, so the CanExecute refresh is marshalled
        /// to the UI thread, while LastWriteState is set directly; any readiness change discards
        /// the shown result of the last write.
        /// </summary>
        private void OnDeviceReadinessChangedMessage(DeviceReadinessChangedMessage obj)
        {
             //update whether or not data can be written to device
            DispatcherHelper.CheckBeginInvokeOnUI(WriteCommand.RaiseCanExecuteChanged);
            LastWriteState = StateEnum.Undefined;
        }
        /// <summary>
        /// Tests only that the required fields are present; the comparison of password and
        /// confirmation happens in PasswordErrorText.
        /// </summary>
        private bool CredentialsFilledIn(string wifiSelection)
        {
            // Wi-Fi Disabled needs no fields at all.
            if (wifiSelection == "1")
            {
                return true;
            }
            if(wifiSelection == "3")
            {
                if(!string.IsNullOrEmpty(SSID) && !string.IsNullOrEmpty(Password))
                {
                    // A hidden password also needs a non-empty confirmation, a shown one does not.
                    // Example: SSID "Lab", Password "x", confirmation "" gives false while hidden
                    // and true once the password is shown.
                    if (!string.IsNullOrEmpty(PasswordConfirmation) || !PasswordIsHidden)
                    {
                        return true;
                    }
                }
            }
            if (wifiSelection == "4")
            {
                // Enterprise mode needs a username on top of the PSK fields.
                if (!string.IsNullOrEmpty(SSID) && !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(Username))
                {
                    if (!string.IsNullOrEmpty(PasswordConfirmation) || !PasswordIsHidden)
                    {
                        return true;
                    }
                }
            }
            // A null code, before any type is chosen, or any other code ends here.
            return false;
        }
        /// <summary>
        /// Latin-1 maps each byte to one character; used both to read scanned SSIDs and to encode
        /// the values written to the device.
        /// </summary>
        private static Encoding enc = Encoding.GetEncoding("Latin1");
    }
}
