using CartDevice;
using Jaldalix.CarefitPro.Common.Services;
using Xunit;
using Command = Jaldalix.CarefitPro.Common.Services.DeviceService.CommandType;

namespace Jaldalix.CarefitPro.Common.Tests
{
    public class DeviceServiceTests
    {
        private readonly DeviceService _service = new DeviceService();
        private readonly CartHidDevice _cart = new CartHidDevice(4, "AB12-CD34", 3);

        [Fact]
        public void WrittenSsidIsReadBack()
        {
            Assert.True(_service.WriteData(_cart, Command.WriteUnlockCcu, "U4f8g$k:0030"));
            Assert.True(_service.WriteData(_cart, Command.WriteSSID, "Ward 7"));

            string ssid = null;
            Assert.True(_service.ReadData(_cart, Command.ReadWifiSSID, ref ssid));
            Assert.Equal("Ward 7", ssid);
        }

        [Fact]
        public void RefusedExchangesGiveFalse()
        {
            string publicKey = null;
            Assert.False(_service.ReadData(_cart, Command.ReadPublicKey, ref publicKey));

            Assert.False(_service.WriteData(_cart, Command.WriteSSID, "Ward 7"));

            Assert.True(_service.WriteData(_cart, Command.WriteUnlockCcu, "U4f8g$k:0030"));
            // 61 characters is one more than the 60 data bytes that fit in a 64-byte frame after
            // its 4 header bytes. The null Ssid shows that nothing was stored.
            Assert.False(_service.WriteData(_cart, Command.WriteSSID, new string('x', 61)));
            Assert.Null(_cart.Ssid);
        }
    }
}
