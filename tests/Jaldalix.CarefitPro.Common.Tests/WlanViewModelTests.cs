using System.Linq;
using System.Threading.Tasks;
using CartDevice;
using GalaSoft.MvvmLight.Messaging;
using Jaldalix.CarefitPro.Common.Messages;
using Jaldalix.CarefitPro.Common.Models;
using Jaldalix.CarefitPro.Common.Services;
using Jaldalix.CarefitPro.Common.ViewModels;
using Xunit;

namespace Jaldalix.CarefitPro.Common.Tests
{
    /// <summary>
    /// One class, so that these tests, which share the default messenger, run one after another.
    /// </summary>
    public class WlanViewModelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a fresh view model
        /// and a locked cart at protocol version 4.
        /// </summary>
        private readonly WlanViewModel _viewModel = new WlanViewModel(new DeviceService());
        private readonly CartHidDevice _cart = new CartHidDevice(4, "AB12-CD34", 3);

        [Theory]
        [InlineData("WPA2 PSK", "3", "")]
        [InlineData("WPA2 ENT MSCHAP", "4", "nurse")]
        public async Task SavedSettingsStandInTheLockedCart(string securityType, string mode, string username)
        {
            _viewModel.SelectedWifiType = new WifiTypeModel { WifiType = securityType };
            _viewModel.SSID = "Ward 7";
            _viewModel.Password = "secret";
            _viewModel.PasswordConfirmation = "secret";
            _viewModel.Username = username;

            Assert.True(await _viewModel.SaveWiFiSettings(_cart));

            Assert.Equal(StateEnum.Ok, _viewModel.LastWriteState);
            Assert.Equal(mode, _cart.Mode);
            Assert.Equal("Ward 7", _cart.Ssid);
            Assert.Equal("secret", _cart.Password);
            // The ?? "" lets the PSK row pass whether its username was never written (null) or was
            // written empty.
            Assert.Equal(username, _cart.Username ?? "");
            Assert.True(_cart.Connected);
            Assert.True(_cart.Locked);
        }

        [Fact]
        public async Task FailingStepLeavesErrorAndTheCartLocked()
        {
            _viewModel.SelectedWifiType = new WifiTypeModel { WifiType = "WPA2 PSK" };
            // The SSID is one character longer than a frame's 60 data bytes, so the save has to
            // fail.
            _viewModel.SSID = new string('x', 61);
            _viewModel.Password = "secret";

            Assert.False(await _viewModel.SaveWiFiSettings(_cart));

            Assert.Equal(StateEnum.Error, _viewModel.LastWriteState);
            // No SSID reached the cart, and the cart ends locked even though a step failed.
            Assert.Null(_cart.Ssid);
            Assert.True(_cart.Locked);
        }

        [Fact]
        public void SecurityTypePicksSelectionCodeAndUsernameState()
        {
            // A cleared selection before any type was chosen picks no code.
            _viewModel.SelectedWifiType = null;
            // Each call runs WriteCommand once and counts the messages it sends.
            Assert.Equal(0, WriteMessagesSent());

            _viewModel.SelectedWifiType = new WifiTypeModel { WifiType = "WPA2 ENT MSCHAP" };
            Assert.True(_viewModel.UsernameEnabled);

            // A PSK network has no username, so that widget turns off. Without an SSID or password
            // entered, still no write is sent.
            _viewModel.SelectedWifiType = new WifiTypeModel { WifiType = "WPA2 PSK" };
            Assert.False(_viewModel.UsernameEnabled);
            Assert.Equal(StateEnum.NotSupported, _viewModel.UsernameState);
            Assert.Equal(0, WriteMessagesSent());

            // Selection code "1" needs no credentials.
            _viewModel.SelectedWifiType = new WifiTypeModel { WifiType = "Wi-Fi Disabled" };
            Assert.False(_viewModel.WiFiModuleConfig);
            Assert.Equal(1, WriteMessagesSent());
        }

        [Fact]
        public void WriteIsSentOnlyWhenCredentialsAreFilledIn()
        {
            _viewModel.SelectedWifiType = new WifiTypeModel { WifiType = "WPA2 ENT MSCHAP" };
            _viewModel.SSID = "Ward 7";
            _viewModel.Username = "nurse";
            // With SSID and username filled in but no password yet, the write is held back.
            Assert.Equal(0, WriteMessagesSent());

            _viewModel.Password = "secret";
            Assert.Equal(0, WriteMessagesSent());

            _viewModel.PasswordConfirmation = "secret";
            // The matching confirmation completes the enterprise credentials, so one write goes
            // out.
            Assert.Equal(1, WriteMessagesSent());

            _viewModel.Username = "";
            // Emptying the username for the enterprise type holds the write back again.
            Assert.Equal(0, WriteMessagesSent());
        }

        [Fact]
        public void PasswordErrorTextTellsWhatIsMissing()
        {
            // A fresh view model names the missing password but leaves its state Undefined rather
            // than Error.
            Assert.Equal("Please enter password", _viewModel.PasswordErrorText);
            Assert.Equal(StateEnum.Undefined, _viewModel.PasswordState);

            _viewModel.Password = "secret";
            _viewModel.PasswordConfirmation = "secrat";
            Assert.Equal("Passwords don't match", _viewModel.PasswordErrorText);
            Assert.Equal(StateEnum.Error, _viewModel.PasswordState);
            Assert.True(_viewModel.PasswordErrorTextState);

            _viewModel.PasswordConfirmation = "secret";
            Assert.Equal("", _viewModel.PasswordErrorText);
            Assert.Equal(StateEnum.Ok, _viewModel.PasswordState);
            Assert.False(_viewModel.PasswordErrorTextState);
        }

        /// <summary>
        /// Version 2 offers PSK only, version 3 puts "Wi-Fi Disabled" before it, version 4 adds the
        /// enterprise type, and version 5 gives an empty list.
        /// </summary>
        [Theory]
        [InlineData(2, "WPA2 PSK")]
        [InlineData(3, "Wi-Fi Disabled|WPA2 PSK")]
        [InlineData(4, "Wi-Fi Disabled|WPA2 PSK|WPA2 ENT MSCHAP")]
        [InlineData(5, "")]
        public void ProtocolVersionPicksSecurityTypes(int version, string expected)
        {
            var options = new Get_Wifi_Config().AddWifiToList(version);

            Assert.Equal(expected, string.Join("|", options.Select(option => option.WifiType)));
        }

        /// <summary>
        /// A new recipient object is registered and then unregistered around one Execute. Its
        /// handler therefore counts only the messages sent during that call, and the count is read
        /// right after Execute returns.
        /// </summary>
        private int WriteMessagesSent()
        {
            var sent = 0;
            var recipient = new object();
            Messenger.Default.Register<WlanWriteMessage>(recipient, message => sent++);
            _viewModel.WriteCommand.Execute(null);
            Messenger.Default.Unregister(recipient);
            return sent;
        }
    }
}
