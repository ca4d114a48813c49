// Stand-in for the Wi-Fi radio, in place of the Managed Wifi API (NativeWifi), which calls
// Windows' wlanapi.dll. It simulates one radio that sees the SSIDs listed one a line in the text
// file named by the environment variable WLAN_NETWORKS, read at each scan; with the variable unset
// there is no interface. Only the members that WlanViewModel calls are here.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace NativeWifi
{
    public static class Wlan
    {
        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
        }
    }

    public class WlanClient
    {
        private const string NetworksVariable = "WLAN_NETWORKS";
        private const int MaxSsidLength = 32;
        private readonly WlanInterface _interface = new WlanInterface();

        public WlanInterface[] Interfaces
        {
            get
            {
                return Environment.GetEnvironmentVariable(NetworksVariable) == null
                    ? new WlanInterface[0]
                    : new[] { _interface };
            }
        }

        public class WlanInterface
        {
            private Wlan.WlanAvailableNetwork[] _networks = new Wlan.WlanAvailableNetwork[0];

            public void Scan()
            {
                var path = Environment.GetEnvironmentVariable(NetworksVariable);
                var lines = path != null && File.Exists(path) ? File.ReadAllLines(path) : new string[0];
                _networks = lines.Select(line =>
                {
                    var bytes = Encoding.UTF8.GetBytes(line).Take(MaxSsidLength).ToArray();
                    var ssid = new byte[MaxSsidLength];
                    Array.Copy(bytes, ssid, bytes.Length);
                    return new Wlan.WlanAvailableNetwork
                    {
                        dot11Ssid = new Wlan.Dot11Ssid { SSID = ssid, SSIDLength = (uint)bytes.Length }
                    };
                }).ToArray();
            }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(int flags)
            {
                return _networks;
            }
        }
    }
}
