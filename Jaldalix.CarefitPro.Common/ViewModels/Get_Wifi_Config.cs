/*
 * Builds the Wi-Fi type choices for the given ccu_version, wrapping each label in a WifiTypeModel.
 */
using System.Collections.Generic;
using Jaldalix.CarefitPro.Common;

public class WifiTypeModel
{
    public string WifiType { get; set; }

    public WifiTypeModel() { }
}
namespace Jaldalix.CarefitPro.Common.ViewModels
{
    

    public class Get_Wifi_Config
    {
        public List<WifiTypeModel> AddWifiToList(int ccu_version)
        {
            List<string> wifi_types = new List<string>();
            List<WifiTypeModel> wifi_models = new List<WifiTypeModel>();

           
            // Version 2 gives WPA2 PSK only, and 3 puts Wi-Fi Disabled before it. Version 4 adds
            // WPA2 ENT MSCHAP at the end. Any other value, such as 1 or 5, gives an empty list.
            if (ccu_version == 2)
            {
                wifi_types.Add("WPA2 PSK");
            }
            else if (ccu_version == 3)
            {
                wifi_types.Add("Wi-Fi Disabled");
                wifi_types.Add("WPA2 PSK");
            }
            else if (ccu_version == 4)
            {
                wifi_types.Add("Wi-Fi Disabled");
                wifi_types.Add("WPA2 PSK");
                wifi_types.Add("WPA2 ENT MSCHAP");
            }
            else
            {
                wifi_types.Clear();
            }

            for (int i = 0; i < wifi_types.Count; i++)
            {
                // The models keep the order of wifi_types, so each model's index equals its
                // label's position.
                wifi_models.Add(GetWifiSelection(i, wifi_types));
            }

            return wifi_models;
        }

        private WifiTypeModel GetWifiSelection(int id, List<string> wifi_types)
        {
            return new WifiTypeModel()
            {
                WifiType = wifi_types[id]
            };
        }
    }
}
