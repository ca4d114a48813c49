// Stand-in for the cart's control unit on USB HID, used by the tests only: a HidSharp device
// (vendor 6932, product 1721, 64-byte reports) whose stream answers each frame the way the cart's
// commissioning protocol does. It starts locked, stores the Wi-Fi settings written to it and
// joins the network when its Wi-Fi is reset.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HidSharp;
using Command = Jaldalix.CarefitPro.Common.Services.DeviceService.CommandType;

namespace CartDevice
{
    public class CartHidDevice : HidDevice
    {
        private const int ReportLength = 64;
        private const int DataOffset = 4;
        private const byte ErrorCode = 0xFF;
        private const string UnlockPrefix = "U4f8g$k:";
        private const string ResetWifiData = "D1fsg$w:";
        private static readonly Encoding Latin1 = Encoding.GetEncoding("Latin1");

        private readonly byte _protocolVersion;
        private readonly string _associationCode;
        private readonly byte _cloudEnvironment;

        public CartHidDevice(byte protocolVersion, string associationCode, byte cloudEnvironment)
        {
            _protocolVersion = protocolVersion;
            _associationCode = associationCode;
            _cloudEnvironment = cloudEnvironment;
            Locked = true;
            Mode = "1";
        }

        public bool Locked { get; private set; }
        public string Mode { get; private set; }
        public string Ssid { get; private set; }
        public string Password { get; private set; }
        public string Username { get; private set; }
        public bool Connected { get; private set; }

        public override int VendorID { get { return 6932; } }
        public override int ProductID { get { return 1721; } }
        public override int ReleaseNumberBcd { get { return 0x0100; } }
        public override string DevicePath { get { return "cart-stand-in"; } }
        public override string GetFileSystemName() { return DevicePath; }
        public override string GetManufacturer(GetStringFlags flags) { return "Cart stand-in"; }
        public override string GetProductName(GetStringFlags flags) { return "Control unit"; }
        public override string GetSerialNumber(GetStringFlags flags) { return "0"; }
        public override int GetMaxInputReportLength() { return ReportLength; }
        public override int GetMaxOutputReportLength() { return ReportLength; }
        public override int GetMaxFeatureReportLength() { return 0; }

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            return new CartStream(this);
        }

        /// <summary>
        /// Answers one frame with the reply frame: [1] the error code (0 for success) for a write,
        /// the echoed command for a read, [2..3] the data length and [4..] the data.
        /// </summary>
        private byte[] Answer(byte[] frame)
        {
            var command = (Command)frame[1];
            var length = frame[2] | frame[3] << 8;
            var text = Latin1.GetString(frame, DataOffset, Math.Min(length, ReportLength - DataOffset));
            var reply = new byte[ReportLength];
            byte[] data = null;
            var status = (byte)0;

            switch (command)
            {
                case Command.WriteUnlockCcu:
                    if (text.StartsWith(UnlockPrefix, StringComparison.Ordinal)) Locked = false;
                    else status = ErrorCode;
                    break;
                case Command.WriteLockCcu:
                    Locked = true;
                    break;
                case Command.ReadProtocolVersionCommissioning:
                    data = new[] { _protocolVersion };
                    break;
                case Command.ReadAssociationCode:
                    data = Latin1.GetBytes(_associationCode);
                    break;
                case Command.ReadGoogleCloudEnv:
                    data = new[] { _cloudEnvironment };
                    break;
                case Command.ReadWifiConfigMode:
                    data = Latin1.GetBytes(Mode);
                    break;
                case Command.ReadWifiStatus:
                    data = Latin1.GetBytes(Connected ? "1" : "0");
                    break;
                case Command.ReadWifiSSID:
                case Command.ReadWifiEntSSID:
                    data = Latin1.GetBytes(Ssid ?? "");
                    break;
                default:
                    status = Locked ? ErrorCode : Store(command, text);
                    break;
            }

            reply[1] = status;
            if (data != null)
            {
                reply[1] = (byte)command;
                reply[2] = (byte)data.Length;
                reply[3] = (byte)(data.Length >> 8);
                Array.Copy(data, 0, reply, DataOffset, data.Length);
            }
            return reply;
        }

        private byte Store(Command command, string text)
        {
            switch (command)
            {
                case Command.WriteWifiConnectSelection:
                    Mode = text;
                    return 0;
                case Command.WriteSSID:
                case Command.WriteEntWifiSSID:
                    Ssid = text;
                    return 0;
                case Command.WriteSSIDPassword:
                case Command.WriteEntWifiPassword:
                    Password = text;
                    return 0;
                case Command.WriteWifiUsername:
                    Username = text;
                    return 0;
                case Command.WriteResetWifi:
                    if (text != ResetWifiData) return ErrorCode;
                    Connected = !string.IsNullOrEmpty(Ssid) && !string.IsNullOrEmpty(Password)
                        && (Mode == "3" || Mode == "4" && !string.IsNullOrEmpty(Username));
                    return 0;
                default:
                    return ErrorCode;
            }
        }

        private class CartStream : HidStream
        {
            private readonly CartHidDevice _cart;
            private readonly Queue<byte[]> _replies = new Queue<byte[]>();

            public CartStream(CartHidDevice cart) : base(cart)
            {
                _cart = cart;
            }

            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }

            /// <summary>
            /// Nothing is sent to hardware here. Each frame is answered at once by Answer, and the
            /// reply waits in a queue for the next Read, in the order written.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                _replies.Enqueue(_cart.Answer(buffer.Skip(offset).Take(count).ToArray()));
            }

            /// <summary>
            /// Read throws TimeoutException as soon as no reply is queued. A HidSharp stream would
            /// first wait up to ReadTimeout for the device. Here, both timeout properties are
            /// stored but never read.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_replies.Count == 0) throw new TimeoutException("The cart sent no reply.");
                var reply = _replies.Dequeue();
                var length = Math.Min(count, reply.Length);
                Array.Copy(reply, 0, buffer, offset, length);
                return length;
            }

            /// <summary>
            /// Feature reports throw here, whereas a HidSharp stream exchanges them with the
            /// device.
            /// </summary>
            public override void GetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override void SetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
