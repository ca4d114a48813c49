/*
 * Shows a connected device's Wi-Fi connection status, association code and cloud environment in
 * the commissioning UI, with all work started from messenger notifications. When the device
 * becomes ready, the class reads the device's commissioning protocol version to set up the Wi-Fi
 * view model's options and compatibility flags, then reads the Wi-Fi config mode, which may poll
 * the connection status. A Wi-Fi write request first requires license acceptance and exits the
 * process if it is declined. It then saves the settings through the Wi-Fi view model, reads the
 * association code and, if that succeeds, the environment and Wi-Fi status. Cleanup and readiness
 * messages reset the association code, its state and the environment text.
 */
using Caliburn.Micro;
using System;
using System.Text;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using Jaldalix.CarefitPro.Commissioning.UI.Views;
using Jaldalix.CarefitPro.Common.Messages;
using Jaldalix.CarefitPro.Common.Services;
using Jaldalix.CarefitPro.Common.ViewModels;
using Jaldalix.CarefitPro.Common.Models;
using System.Threading;

namespace Jaldalix.CarefitPro.Commissioning.UI.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Versions 2, 3 and 4 are accepted; 3 and 4 set WiFiModuleConfigSupported to true, 2 sets
        /// it to false, and any other value is treated as incompatible.
        /// </summary>
        private const int CCU_PROTOCOL_VERSION_4_COMMISSIONING = 4;
        private const int CCU_PROTOCOL_VERSION_3_COMMISSIONING = 3;
        private const int CCU_PROTOCOL_VERSION_2_COMMISSIONING = 2;
        private readonly WlanViewModel _wlanViewModel;
        private readonly DeviceConnectionViewModel _deviceConnectionViewModel;
        private readonly Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private LicenseAgreementWindow _licenseAgreementWindow;
        private string _associationCode = "";
        private string _googleEnvCode = "";
        /// <summary>
        /// Compared with the first byte of the raw ReadGoogleCloudEnv response; any other byte is
        /// shown as not provisioned and sets the association state to Failure.
        /// </summary>
        private const int gcpEnvironmentDevelopment = 1;
        private const int gcpEnvironmentStaging = 2;
        private const int gcpEnvironmentProduction = 3;
        private StateEnum _associationCodeState;
        private StateEnum _wifiStatusState;
        private bool _licenseAccepted;
        private string _wifiStatus = "";
        /// <summary>
        /// Set to true once the license is accepted in OnWlanWriteMessage; OnShutdownMessage closes
        /// the license window only when this is set.
        /// </summary>
        private bool eulaHidden;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Latin1 maps each raw SSID byte to one character, so any byte sequence decodes without
        /// error.
        /// </summary>
        private static Encoding enc = Encoding.GetEncoding("Latin1");

        /// <summary>
        /// Initializes a new instance of the <see cref="MainViewModel"/> class.
        /// </summary>
        public MainViewModel(DeviceService deviceService, WlanViewModel wlanViewModel, DeviceConnectionViewModel deviceConnectionViewModel)
            : base(deviceService)
        {
            _wlanViewModel = wlanViewModel;
            _deviceConnectionViewModel = deviceConnectionViewModel;
            // Each message type maps to one handler below; the readiness and Wi-Fi write handlers
            // are the ones that start device reads.
            Messenger.Default.Register<WlanWriteMessage>(this, OnWlanWriteMessage);
            Messenger.Default.Register<ShutdownMessage>(this, OnShutdownMessage);
            Messenger.Default.Register<WidgetsCleanupMessage>(this, OnWidgetsCleanupMessage);
            Messenger.Default.Register<DeviceReadinessChangedMessage>(this, OnDeviceReadinessChangedMessage);
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
        }

        public string AssociationCode { 
            get => _associationCode;
            set
            {
                _associationCode = value;
                RaisePropertyChanged("AssociationCode");
            }
        }

        public string GoogleEnvCode
        {
            get => _googleEnvCode;
            set
            {
                _googleEnvCode = value;
                RaisePropertyChanged("GoogleEnvCode");
            }
        }

        public StateEnum AssociationCodeState
        {
            get => _associationCodeState;
            set
            {
                _associationCodeState = value;
                RaisePropertyChanged("AssociationCodeState");
            }
        }

        public StateEnum WifiStatusState
        {
            get => _wifiStatusState;
            set
            {
                _wifiStatusState = value;
                RaisePropertyChanged(() => WifiStatusState);
            }
        }

        public string WifiStatus
        {
            get => _wifiStatus;
            set
            {
                _wifiStatus = value;
                RaisePropertyChanged(() => WifiStatus);
            }
        }

        /// <summary>
        /// This happens when the commissioner window closes while the eula window is still open.  This solves the issue of the commissioner waiting for the eula to close after it's been closed.
        /// </summary>
        /// <param name="obj"></param>
        private void OnShutdownMessage(ShutdownMessage obj)
        {
            if (_licenseAgreementWindow != null && eulaHidden == true)
            {
                // Detaching first means LicenseAgreementWindowOnClose can no longer change
                // _licenseAccepted from this window.
                _licenseAgreementWindow.OnClose -= LicenseAgreementWindowOnClose;
                _licenseAgreementWindow.Close();
            }
        }

        /// <summary>
        /// Reads the current status of the Wireless Configuration
        /// </summary>
        public async Task<bool> ReadCurrentStatus(DeviceService.CommandType command, bool initialRead)
        {
            var result = false;
            string readResult = null;
            string WifiStatusDetails;
            // Attempt count is 3 on an initial read, 12 for the enterprise SSID and 9 otherwise.
            // Inconclusive attempts wait 5 s, except the last, so 9 attempts take about 0.2 + 8 ×
            // 5 = 40 s before Failure; 3 take about 10 s and 12 about 55 s.
            var totalCount = 9;

            // initialRead takes precedence, so a startup read of the enterprise SSID also gets
            // only 3 attempts.
            if (initialRead)
            {
                totalCount = 3;
            }
            else if (command.Equals(DeviceService.CommandType.ReadWifiEntSSID))
            {
                totalCount = 12;
            }
            // iteratively attempt to read the wifi status since immediate reads appear unreliable
            await Task.Delay(200);
            while (totalCount > 0 && !result)
            {
                totalCount -= 1;
                try
                {
                    //try to read the wifi status
                    if (!DeviceService.ReadData(_deviceConnectionViewModel.Device, DeviceService.CommandType.ReadWifiStatus, ref readResult))
                    {
                        WifiStatus = "Unable to check current Wi-Fi status";
                        // The field is set and the change raised by hand, which has the same
                        // effect as assigning WifiStatusState.
                        _wifiStatusState = StateEnum.Warning;
                        RaisePropertyChanged(() => WifiStatusState);
                        return false;
                    }
                    // A ReadWifiStatus of "1" means connected. Any other value is treated as not yet
                    // known and is read again.
                    if (readResult.Equals("1"))
                    {
                        byte[] wifiStatus;
                        // The SSID bytes come from whichever command the caller chose and are
                        // decoded with the Latin1 encoding.
                        DeviceService.ReadDataRaw(_deviceConnectionViewModel.Device,
                        command, out wifiStatus);
                        // The command passed in decides which detail is shown: ReadWifiSSID
                        // or ReadWifiEntSSID.
                        WifiStatusDetails = "Device connected to: " + enc.GetString(wifiStatus);
                        WifiStatus = WifiStatusDetails;
                        _logger.Info($"Read Wi-Fi Status {WifiStatusDetails}");
                        _wifiStatusState = StateEnum.Success;
                        RaisePropertyChanged(() => WifiStatusState);
                        result = true;
                        return result;
                    }
                    // On the last attempt totalCount has already reached 0 here, so the failure is
                    // reported without a further wait.
                    if (totalCount <= 0)
                    {
                        //too many iterations and/or not connected
                        WifiStatusDetails = "Device not connected to Wi-Fi";
                        WifiStatus = WifiStatusDetails;
                        _logger.Info($"Read Wi-Fi Status {WifiStatusDetails}");
                        _wifiStatusState = StateEnum.Failure;
                        RaisePropertyChanged(() => WifiStatusState);
                        return false;
                    }
                    //inconclusive read result, check again
                    WifiStatus = "Checking Wi-Fi connection status...";
                    _wifiStatusState = StateEnum.InProgress;
                    RaisePropertyChanged(() => WifiStatusState);
                    // Runs only between attempts, so the time a caller waits grows by 5 s per
                    // inconclusive read.
                    await Task.Delay(5000);
                }
                catch (Exception e)
                {
                    // Any exception during an attempt ends polling with Warning rather than
                    // retrying.
                    _logger.Info("Unable to check current Wi-Fi status " + e);
                    WifiStatus = "Unable to check current Wi-Fi status";
                    _wifiStatusState = StateEnum.Warning;
                    RaisePropertyChanged(() => WifiStatusState);
                    return false;
                }
            }
            return false;
        }


        /// <summary>
        /// read official status for enabled and connected to allow/deny locks state transition out of wifi state
        /// </summary>
        public async Task<bool> ReadWifiConfigMode(bool onStartup)
        {
            // If the read fails, value stays 0 and matches no case, so the displayed status is
            // left unchanged.
            var value = 0;
            string MessageResult = null;
            var results = DeviceService.ReadData(_deviceConnectionViewModel.Device, DeviceService.CommandType.ReadWifiConfigMode, ref MessageResult);

            if (results)
            {
                value = int.Parse(MessageResult);
            }

            // Mode 1 reports not connected without polling; 3 polls and shows the SSID from
            // ReadWifiSSID, 4 from ReadWifiEntSSID; any other value changes nothing.
            switch (value)
            {
                case 1:
                    WifiStatus = "Device not connected to Wi-Fi";
                    _wifiStatusState = StateEnum.Failure;
                    RaisePropertyChanged(() => WifiStatusState);
                    break;
                case 3:
                    await ReadCurrentStatus(DeviceService.CommandType.ReadWifiSSID, onStartup);
                    break;
                case 4:
                    await ReadCurrentStatus(DeviceService.CommandType.ReadWifiEntSSID, onStartup);
                    break;
            }
            // Returns true whatever was read; the outcome is carried only by WifiStatus and
            // WifiStatusState.
            return true;
        }  

        private void ReadGoogleEnv()
        {            
            // Only the first byte of the raw response is used; for example, byte 2 sets
            // GoogleEnvCode to "Staging".
            var readSuccess = DeviceService.ReadDataRaw(_deviceConnectionViewModel.Device,
            DeviceService.CommandType.ReadGoogleCloudEnv, out var GoogleEnv);

            if (readSuccess)
            {
                _logger.Info("read Google Cloud Environment code SUCCESS : code = " + GoogleEnv[0]);

                switch (GoogleEnv[0])
                {
                    case gcpEnvironmentDevelopment:
                        GoogleEnvCode = "Development";
                        break;
                    case gcpEnvironmentStaging:
                        GoogleEnvCode = "Staging";
                        break;
                    case gcpEnvironmentProduction:
                        GoogleEnvCode = "Production";
                        break;
                    default:
                        GoogleEnvCode = "Cart NOT yet Provisioned";
                        // This overrides the Success that OnWlanWriteMessage set after reading the
                        // association code.
                        AssociationCodeState = StateEnum.Failure;
                        break;
                }
            }
            else
            {
                _logger.Error("read Google Cloud Environment code FAILURE");
                GoogleEnvCode = "";
                // A failed read clears the environment text and marks the association as failed.
                AssociationCodeState = StateEnum.Failure;
            }
        }


        private void LicenseAgreementWindowOnClose(bool accepted)
        {
            // The handler removes itself, so it runs at most once per window.
            _licenseAgreementWindow.OnClose -= LicenseAgreementWindowOnClose;
            _licenseAccepted = accepted;
        }

        private void ValidateCcuCommissioningCompatibility()
        {
            // The first byte of the raw response is taken as the commissioning protocol version.
            var readSuccess = DeviceService.ReadDataRaw(_deviceConnectionViewModel.Device,
            DeviceService.CommandType.ReadProtocolVersionCommissioning, out var CommissioningVersion);

            var wifi = new Get_Wifi_Config();
            if (readSuccess)
            {
                //validate that the carts protocol version matches the tools version
                if (CommissioningVersion[0] == CCU_PROTOCOL_VERSION_3_COMMISSIONING || CommissioningVersion[0] == CCU_PROTOCOL_VERSION_2_COMMISSIONING || CommissioningVersion[0] == CCU_PROTOCOL_VERSION_4_COMMISSIONING)
                {
                    if (CommissioningVersion[0] == CCU_PROTOCOL_VERSION_3_COMMISSIONING)
                    {
                        _logger.Info($"commissioning protocol version {CCU_PROTOCOL_VERSION_3_COMMISSIONING} validation SUCCESS");                      
                        _wlanViewModel.WiFiModuleConfigSupported = true;
                    }
                    else if (CommissioningVersion[0] == CCU_PROTOCOL_VERSION_2_COMMISSIONING)
                    {
                        _logger.Info("older commissioning protocol version detected with no Wi-Fi config ON/OFF support");
                        _wlanViewModel.WiFiModuleConfigSupported = false;
                    }
                    else if (CommissioningVersion[0] == CCU_PROTOCOL_VERSION_4_COMMISSIONING)
                    {
                        _logger.Info($"commissioning protocol version {CCU_PROTOCOL_VERSION_4_COMMISSIONING} validation SUCCESS");
                        _wlanViewModel.WiFiModuleConfigSupported = true;
                    }

                    // An existing selection keeps its option list; the list is rebuilt from the
                    // version only when nothing is selected.
                    if (_wlanViewModel.SelectedWifiType == null)
                    {
                        // The version byte picks which Wi-Fi types are offered; both failure
                        // branches pass 0 instead.
                        var wifiModels = wifi.AddWifiToList(CommissioningVersion[0]);
                        var wifiTypeModels = new BindableCollection<WifiTypeModel>(wifiModels);

                        _wlanViewModel.WifiOptions = wifiTypeModels;
                    }
                    // Clears any earlier Incompatible state left on the Wi-Fi view model from a
                    // previous device.
                    _wlanViewModel.CcuFirmwareCompatible = true;
                    _wlanViewModel.LastWriteState = StateEnum.NotStarted;
                }
                else
                {
                    // An unsupported version gets the options for 0, blocks Wi-Fi writes as
                    // Incompatible and clears the association fields.
                    var wifiModels = wifi.AddWifiToList(0);
                    var wifiTypeModels = new BindableCollection<WifiTypeModel>(wifiModels);

                    _wlanViewModel.WifiOptions = wifiTypeModels;
                    _logger.Error("commissioning protocol version validation FAILURE");
                    _wlanViewModel.WiFiModuleConfigSupported = false;
                    _wlanViewModel.CcuFirmwareCompatible = false;
                    _wlanViewModel.LastWriteState = StateEnum.Incompatible;
                    AssociationCodeState = StateEnum.NotStarted;
                    AssociationCode = "";
                    GoogleEnvCode = "";
                }
            }
            else
            {
                // A failed version read is handled exactly like an unsupported version.
                var wifiModels = wifi.AddWifiToList(0);
                var wifiTypeModels = new BindableCollection<WifiTypeModel>(wifiModels);

                _wlanViewModel.WifiOptions = wifiTypeModels;
                _logger.Error("commissioning protocol version validation FAILURE");
                _wlanViewModel.WiFiModuleConfigSupported = false;
                _wlanViewModel.CcuFirmwareCompatible = false;
                _wlanViewModel.LastWriteState = StateEnum.Incompatible;
                AssociationCodeState = StateEnum.NotStarted;
                AssociationCode = "";
                GoogleEnvCode = "";
            }    
        }

        /// <summary>
        /// Runs as an async void handler, so the messenger does not wait for the save and reads
        /// below, and their exceptions are not returned to the sender.
        /// </summary>
        private async void OnWlanWriteMessage(WlanWriteMessage obj)
        {
            // Earlier association results are cleared before any new write, so stale values are
            // never shown during the save.
            AssociationCodeState = StateEnum.NotStarted;
            AssociationCode = "";
            GoogleEnvCode = "";

            // The dialog is shown only until one acceptance is stored; afterwards later writes
            // skip it.
            if (!_licenseAccepted)
            {
                // Closes any earlier window before a new one is created and subscribed.
                _licenseAgreementWindow?.Close();
                _licenseAgreementWindow = new LicenseAgreementWindow();
                _licenseAgreementWindow.OnClose += LicenseAgreementWindowOnClose;
                _licenseAgreementWindow.ShowDialog();
                // ShowDialog blocks until the window closes; this read then overwrites whatever
                // the OnClose handler stored.
                _licenseAccepted = _licenseAgreementWindow.AcceptDeclineResponse();
            }

            if (!_licenseAccepted)
            {
                _logger.Error("Aborting application - EULA not accepted.");
                // Declining ends the whole process with exit code -1.
                System.Environment.Exit(-1);
                return;
            }

            // Marks the EULA as done, which allows OnShutdownMessage to close the window.
            eulaHidden = true;

            // SelectedWifiType must be set before this message arrives, since its WifiType is read
            // without a check.
            if (_wlanViewModel.SelectedWifiType.WifiType.Equals("Wi-Fi Disabled"))
            {
                WifiStatus = "Device not connected to Wi-Fi";
                _wifiStatusState = StateEnum.Failure;
                RaisePropertyChanged(() => WifiStatusState);
            }

            // The association code is read only when the save succeeds and WiFiModuleConfig is
            // true.
            var result = await _wlanViewModel.SaveWiFiSettings(_deviceConnectionViewModel.Device);

            if (result && _wlanViewModel.WiFiModuleConfig)
            {
                string readResult = null;
                var readSuccess = DeviceService.ReadData(_deviceConnectionViewModel.Device,
                                                                    DeviceService.CommandType.ReadAssociationCode,
                                                                    ref readResult);

                if (readSuccess)
                {
                    AssociationCodeState = StateEnum.Success;
                    AssociationCode = readResult;
                }
                else
                {
                    AssociationCodeState = StateEnum.Failure;
                    // On failure, readResult is still shown with whatever ReadData left in it.
                    AssociationCode = readResult;
                }

                if (AssociationCodeState == StateEnum.Success)
                {
                    ReadGoogleEnv();
                    // Passing false gives the full retry counts of 9 or 12 attempts, since the
                    // device may still be joining the network after the save.
                    await ReadWifiConfigMode(false);
                }
                else
                {
                    GoogleEnvCode = "";
                }
            }
        }

        /// <summary>
        /// Returns the association and environment display to its empty, NotStarted state.
        /// </summary>
        private void OnWidgetsCleanupMessage(WidgetsCleanupMessage obj)
        {
            AssociationCodeState = StateEnum.NotStarted;
            AssociationCode = "";
            GoogleEnvCode = "";
        }

        private void OnDeviceReadinessChangedMessage(DeviceReadinessChangedMessage obj)
        {
            // Fields are cleared on every readiness change, including when the device stops being
            // ready.
            AssociationCodeState = StateEnum.NotStarted;
            AssociationCode = "";
            GoogleEnvCode = "";
            if (_deviceConnectionViewModel.IsReady)
            {
                _logger.Info($"Validating cart commissioning protocol version");
                // Validation runs first so WifiOptions and the compatibility flags are set before
                // status reading begins.
                ValidateCcuCommissioningCompatibility();
                _logger.Info($"Getting current status of the CCU");
                // Started without awaiting, so the handler returns while the 3-attempt initial
                // poll continues.
                ReadWifiConfigMode(true);
            }
        }
    }
}
