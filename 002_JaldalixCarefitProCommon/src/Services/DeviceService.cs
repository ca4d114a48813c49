using System;
using System.Linq;
using System.Runtime.InteropServices;
using HidSharp;
using NLog;

namespace Jaldalix.CarefitPro.Common.Services
{
    public class DeviceService
    {
        private const int MaxFrameDataLength = 60;
        private const int DeviceResponseErrorCodeByteIndex = 1;
        private const int DeviceResponseCommandByteIndex = 1;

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
        /// The explicit layout is 64 bytes: report id, command, 16-bit length split into low and
        /// high bytes, then 60 data bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = MaxFrameDataLength + 4)]
        private struct Frame
        {
            [FieldOffset(0)]
            public byte ReportId;
            [FieldOffset(1)]
            public byte Command;
            [FieldOffset(2)]
            public byte LengthLSB;
            [FieldOffset(3)]
            public byte LengthMSB;
            [FieldOffset(4)]
            public DataBuffer Data;

            /// <summary>
            /// The fixed size reserves 60 bytes even though only one field is declared;
            /// Marshal.SizeOf therefore reports 60 for the buffer.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Size = MaxFrameDataLength)]
            [System.Runtime.CompilerServices.UnsafeValueType]

            public struct DataBuffer
            {
                public byte FixedElementField;
            }
        }

        public HidDevice GetDevice()
        {
            // The first vendor/product pair takes priority; the second is used only when no device
            // of the first pair is connected.
            var devices = DeviceList.Local.GetHidDevices(6932, 1721);

            var devices_a = DeviceList.Local.GetHidDevices(8137, 162);
            
            // When several matching devices are connected, the first one the HID list returns is
            // used.
            if (devices.FirstOrDefault() != null)
            {
                return devices.FirstOrDefault();
            }
            else if (devices_a.FirstOrDefault() != null)
            {
                return devices_a.FirstOrDefault();
            }
            else
            {
                return null;
            }
        }
        
        private byte[] StructureToByteArray<T>(T obj)
        {
            var length = Marshal.SizeOf(obj);
            var byteArray = new byte[length];
            var pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.AllocHGlobal(length);
                // The true flag makes StructureToPtr free any old contents at the pointer first,
                // and AllocHGlobal memory is uninitialized.
                Marshal.StructureToPtr(obj, pointer, true);
                Marshal.Copy(pointer, byteArray, 0, length);
            }
            finally
            {
                if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            }
            return byteArray;
        }

        /// <summary>
        /// The array must hold at least Marshal.SizeOf(T) bytes, e.g. 64 for a Frame, or
        /// Marshal.Copy throws before any structure is built.
        /// </summary>
        public static T ByteArrayToStructure<T>(byte[] array)
        {
            var length = Marshal.SizeOf(typeof(T));

            var pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.AllocHGlobal(length);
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
    }
}
