/*
 * Talks to a HID cart device over fixed 64-byte reports. Exchange packs a command and up to 60
 * data bytes into the Frame layout, opens the device, and writes one report and reads one reply
 * under a lock. The public Write and Read methods build on Exchange. Writes check the reply's
 * error byte, while reads check that the reply echoes the command and cut out the data using the
 * reply's length field. Text goes through Latin1, one byte per character.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using HidSharp;
using NLog;

namespace Jaldalix.CarefitPro.Common.Services
{
    public class DeviceService
    {
        /// <summary>
        /// Data bytes per frame; with the 4 header bytes, a frame is 64 bytes.
        /// </summary>
        private const int MaxFrameDataLength = 60;
        /// <summary>
        /// Both reply indexes are 1, so the same byte is read as the error code after a write and
        /// as the echoed command after a read.
        /// </summary>
        private const int DeviceResponseErrorCodeByteIndex = 1;
        private const int DeviceResponseCommandByteIndex = 1;
        private const int DataOffset = 4;
        private const int ReadTimeoutMs = 3000;

        public enum CommandType : byte
        {
            WriteSSID = 0x00,
            WriteSSIDPassword = 0x01,
            WriteSerialNumber = 0x02,
            WriteGcpDeviceId = 0x03,
            WriteAssociationCode = 0x04,
            WriteGoogleCloudEnv = 0x05,
            WriteRadioConfig = 0x06,
            WriteWifiConnectSelection = 0x07,
            WriteEntWifiSSID = 0x08,
            WriteEntWifiPassword = 0x09,
            WriteWifiUsername = 0x0A,
            WriteWifiAnonUsername = 0x0B,
            WriteUnlockCcu = 0x0E,
            WriteLockCcu = 0x0F,
            WriteResetWifi = 0x10,

            ReadProtocolVersionManufacturing = 0x14,
            ReadProtocolVersionCommissioning = 0x15,
            ReadPublicKey = 0x16,
            ReadAssociationCode = 0x17,
            ReadGoogleCloudEnv = 0x18,
            ReadWifiStatus = 0x19,
            ReadWifiConfigMode = 0x1A,
            ReadWifiSSID = 0x1B,
            ReadWifiEntSSID = 0x1C
        }


        /// <summary>
        /// The explicit layout makes the struct's bytes the wire format: report ID, command, a
        /// 16-bit little-endian data length, then the data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = MaxFrameDataLength + DataOffset)]
        private unsafe struct Frame
        {
            [FieldOffset(0)]
            public byte ReportId;
            [FieldOffset(1)]
            public byte Command;
            [FieldOffset(2)]
            public byte LengthLSB;
            [FieldOffset(3)]
            public byte LengthMSB;
            [FieldOffset(DataOffset)]
            public fixed byte Data[MaxFrameDataLength];
        }

        public HidDevice GetDevice()
        {
            // Two ID pairs are searched, and a device matching the first pair wins over one
            // matching the second; null means neither is attached.
            var devices = DeviceList.Local.GetHidDevices(6932, 1721);

            var fallbackDevices = DeviceList.Local.GetHidDevices(8137, 162);
            
            if (devices.FirstOrDefault() != null)
            {
                return devices.FirstOrDefault();
            }
            else if (fallbackDevices.FirstOrDefault() != null)
            {
                return fallbackDevices.FirstOrDefault();
            }
            else
            {
                return null;
            }
        }
        
        /// <summary>
        /// Writes the text as its Latin1 bytes, the encoding the view models use.
        /// </summary>
        public bool WriteData(HidDevice device, CommandType command, string data)
        {
            // A 60-character string gives 60 bytes and still fits in one frame; 61 characters are
            // refused in Exchange.
            return WriteDataRaw(device, command, enc.GetBytes(data));
        }

        /// <summary>
        /// Sends the command with its data; the cart answers 0 at the error code byte on success.
        /// </summary>
        public bool WriteDataRaw(HidDevice device, CommandType command, byte[] data)
        {
            byte[] reply;
            if (!Exchange(device, command, data, out reply))
            {
                return false;
            }
            if (reply[DeviceResponseErrorCodeByteIndex] != 0)
            {
                _logger.Error(string.Format("Write {0} failed with error code {1}", command, reply[DeviceResponseErrorCodeByteIndex]));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the reply's data as Latin1 text. On a failed read the reply that came, if any, is
        /// still given back.
        /// </summary>
        public bool ReadData(HidDevice device, CommandType command, ref string data)
        {
            byte[] rawData;
            var result = ReadDataRaw(device, command, out rawData);
            if (rawData != null)
            {
                data = enc.GetString(rawData);
            }
            return result;
        }

        /// <summary>
        /// Sends the command with no data; the read succeeded when the reply echoes the command.
        /// The data are the reply's length bytes from the data field on, or null when no reply came.
        /// </summary>
        public bool ReadDataRaw(HidDevice device, CommandType command, out byte[] data)
        {
            data = null;
            byte[] reply;
            if (!Exchange(device, command, new byte[0], out reply))
            {
                return false;
            }
            var frame = ByteArrayToStructure<Frame>(reply);
            // The length is LSB | MSB << 8. For example, LSB 5 and MSB 0 give the 5 bytes at
            // indexes 4 to 8. Take stops at the reply's end if the length claims more.
            data = reply.Skip(DataOffset).Take(frame.LengthLSB | frame.LengthMSB << 8).ToArray();
            // The data are set before this check, so a reply for another command still reaches the
            // caller.
            if (reply[DeviceResponseCommandByteIndex] != (byte)command)
            {
                _logger.Error(string.Format("Read {0} failed, the reply was for command {1}", command, reply[DeviceResponseCommandByteIndex]));
                return false;
            }
            return true;
        }

        /// <summary>
        /// One exchange: one output report in the Frame layout, answered by one input report in
        /// the same layout. No exception leaves here; a failure is logged and gives false.
        /// </summary>
        private bool Exchange(HidDevice device, CommandType command, byte[] data, out byte[] reply)
        {
            reply = null;
            // Longer data would not fit the fixed Data field, so they are refused before anything
            // is sent.
            if (data.Length > MaxFrameDataLength)
            {
                _logger.Error(string.Format("Data for {0} is {1} bytes, more than {2}", command, data.Length, MaxFrameDataLength));
                return false;
            }
            // The struct marshals to 64 bytes with every data byte zero, and the data are copied
            // in at offset 4. For any length up to 60, the high length byte is 0.
            var report = StructureToByteArray(new Frame
            {
                ReportId = 0,
                Command = (byte)command,
                LengthLSB = (byte)data.Length,
                LengthMSB = (byte)(data.Length >> 8)
            });
            Array.Copy(data, 0, report, DataOffset, data.Length);

            // Exchanges on this instance run one at a time, so one caller's read cannot take
            // another caller's reply.
            lock (_lockObject)
            {
                try
                {
                    // The device is opened and closed for each exchange; a failed open throws into
                    // the catch below.
                    using (var stream = device.Open())
                    {
                        stream.ReadTimeout = ReadTimeoutMs;
                        stream.Write(report);
                        // Read returns one input report. If none arrives within ReadTimeout it
                        // throws, and the catch returns false.
                        reply = stream.Read();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("HID exchange of {0} with '{1}' failed", command, device));
                    return false;
                }
            }
            return true;
        }

        private byte[] StructureToByteArray<T>(T obj)
        {
            // For Frame this is 64, the StructLayout Size.
            var length = Marshal.SizeOf(obj);
            var byteArray = new byte[length];
            var pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.AllocHGlobal(length);
                Marshal.StructureToPtr(obj, pointer, true);
                Marshal.Copy(pointer, byteArray, 0, length);
            }
            finally
            {
                // The unmanaged block is freed even when marshalling throws.
                if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            }
            return byteArray;
        }

        public static T ByteArrayToStructure<T>(byte[] array)
        {
            var length = Marshal.SizeOf(typeof(T));

            var pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.AllocHGlobal(length);
                // Exactly SizeOf(T) bytes are copied, so the array must be at least that long.
                Marshal.Copy(array, 0, pointer, length);
                return (T)Marshal.PtrToStructure(pointer, typeof(T));
            }
            finally
            {
                if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            }
        }
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly object _lockObject = new object();
        private static readonly Encoding enc = Encoding.GetEncoding("Latin1");
    }
}
