using System;
using System.Globalization;
using System.Threading.Tasks;

using MIRIVO.Cross.CommonLib.SysInfoHsaClient.Wmi;

namespace MIRIVO.Bg.PerformanceControl.Model.CpuInfo
{
    /// <summary>
    /// Reads the CPU through WMI and tunes PL1 (in watts) through the BIOS.
    /// </summary>
    public class CpuInfoFunctionsWmi : ICpuInfoFunctionsInterface
    {
        private const int BIOS_WMI_CODE_PL1 = 131080;
        private const int BIOS_WMI_TYPE_PL1 = 41;
        private const string ThermalZoneClass = "Win32_PerfFormattedData_Counters_ThermalZoneInformation";

        private readonly IWmiFunctionsInterface _wmi = new WmiFunctions();

        private decimal ReadWmi(string className, string propertyName)
        {
            decimal.TryParse(_wmi.GetWmiPropertyValue(className, propertyName, null), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value);
            return value;
        }

        public decimal GetCpuPL1()
        {
            byte[] result = Task.Run(async () => await _wmi.BiosWmiCmd_Get(BIOS_WMI_CODE_PL1, BIOS_WMI_TYPE_PL1, null, 0, 4)).Result;
            return result != null && result.Length != 0 ? result[0] : 0;
        }

        /// <summary> The power meter reads milliwatts. </summary>
        public decimal GetCpuPower()
        {
            return ReadWmi("Win32_PerfFormattedData_Counters_PowerMeter", "Power") / 1000;
        }

        /// <summary> The thermal zone reads tenths of a kelvin; 0 when there is no reading. </summary>
        public decimal GetCpuTemperature()
        {
            decimal deciKelvin = ReadWmi(ThermalZoneClass, "HighPrecisionTemperature");
            return deciKelvin == 0 ? 0 : Math.Round(deciKelvin / 10 - 273.15m, 1);
        }

        /// <summary> Any throttle reason of the thermal zone. </summary>
        public bool GetCpuThrottling()
        {
            return ReadWmi(ThermalZoneClass, "ThrottleReasons") != 0;
        }

        public void TunePL1(decimal targetPL1)
        {
            var input = new byte[] { Convert.ToByte(targetPL1) };
            Task.Run(async () => await _wmi.BiosWmiCmd_Set(BIOS_WMI_CODE_PL1, BIOS_WMI_TYPE_PL1, input)).Wait();
        }

        public bool SanityCheck()
        {
            return GetCpuPL1() > 0;
        }

        public Enum.CpuInfoType GetCpuInfoType() { return Enum.CpuInfoType.Wmi; }
    }
}
