using System.Collections.Generic;
using Newtonsoft.Json;

using MIRIVO.Cross.CommonDataLoader;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.PerformanceControl;

namespace MIRIVO.Bg.PerformanceControl.Model.Struct
{
    /// <summary>
    /// The readings and throttling records of one algorithm loop, and the settings all loops share.
    /// </summary>
    public class PowerContext
    {
        private const string PlatformSettingsJsonFilePrefix = "MIRIVO.Cross.CommonDataLoader.PowerControl";

        private static readonly JsonSerializerSettings ReplaceSettings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static PowerSettings Settings;

        public decimal CpuPL1;
        public decimal CpuPower;
        public double CpuTemp;
        public double GpuTemp;
        public double GpuUsage;
        public bool IsThrottling;
        public int Status = ThrottlingStatus.NoThrottling;

        /// <summary> The last three CPU temperatures, written round-robin. </summary>
        public double[] CpuTempList = new double[3];
        public List<int> GpuList = new List<int>();
        public List<int> ThrottlingList30 = new List<int>();
        public List<int> ThrottlingList3 = new List<int>();
        public int Past30secThrottlingCount;
        public int Past3secThrottlingCount;
        public int BufferCount3s;

        /// <summary>
        /// Clears the throttling recorders.
        /// </summary>
        public void RestoreData()
        {
            ThrottlingList30.Clear();
            ThrottlingList3.Clear();
            BufferCount3s = 0;
        }

        /// <summary>
        /// Loads the settings of the platform and makes those of the mode current.
        /// </summary>
        public static void InitSettings(Platform platform, PerformanceMode mode)
        {
            Settings = JsonHelper.JsonLoader<PowerSettings>($"{PlatformSettingsJsonFilePrefix}.{platform}.json");
            SwitchSetting(mode);
        }

        /// <summary>
        /// Makes the values that the settings hold for the mode current.
        /// </summary>
        public static void SwitchSetting(PerformanceMode mode)
        {
            JsonConvert.PopulateObject(Settings.Modes[mode].ToString(), Settings, ReplaceSettings);
        }
    }

    /// <summary>
    /// Throttling states of PowerContext.Status.
    /// </summary>
    public static class ThrottlingStatus
    {
        public const int NoThrottling = 0;
        public const int Throttling = 1;
    }
}
