using System;
using System.Collections.Generic;
using System.Linq;

using MIRIVO.Cross.CommonLib.SysInfoHsaClient.Wmi;

namespace MIRIVO.Cross.CommonLib.Device
{
    public enum Platform
    {
        Cherry,
        CherryRefresh,
        KetteRefreshG9,
        KetteRefreshG8,
        Emmett,
        Banff,
        DelBarton,
        Others,
    }

    public static class GetDeviceFeatureHelper
    {
        /// <summary>
        /// The board id (SSID) of this machine.
        /// </summary>
        public static string Ssid
        {
            get { return new WmiFunctions().GetWmiPropertyValue("Win32_BaseBoard", "Product", null); }
        }
    }

    public static class GetPlatformHelper
    {
        /// <summary>
        /// Sample board ids of each platform.
        /// </summary>
        private static readonly Dictionary<string, Platform> SsidPlatformMap = new Dictionary<string, Platform>(StringComparer.OrdinalIgnoreCase)
        {
            { "8A10", Platform.Cherry },
            { "8A11", Platform.CherryRefresh },
            { "8A20", Platform.KetteRefreshG9 },
            { "8A21", Platform.KetteRefreshG8 },
            { "8B30", Platform.Emmett },
            { "8B40", Platform.Banff },
            { "8B50", Platform.DelBarton },
        };

        /// <summary>
        /// An unknown or missing board id gives Others.
        /// </summary>
        public static Platform SsidToPlatform(string ssid)
        {
            return ssid != null && SsidPlatformMap.TryGetValue(ssid, out Platform platform) ? platform : Platform.Others;
        }
    }

    public static class HardwareInfo
    {
        /// <summary>
        /// Names of the video controllers, one per line of the WMI value.
        /// </summary>
        public static IEnumerable<string> GpuModels
        {
            get
            {
                string names = new WmiFunctions().GetWmiPropertyValue("Win32_VideoController", "Name", null) ?? string.Empty;
                return names.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim());
            }
        }
    }
}
