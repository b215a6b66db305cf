using System;
using MsrAccess;

namespace MIRIVO.Bg.PerformanceControl.Model.CpuInfo
{
    /// <summary>
    /// Reads and tunes the Intel package through its model-specific registers.
    /// </summary>
    public class CpuInfoFunctionsMSR : ICpuInfoFunctionsInterface
    {
        private const uint MSR_RAPL_POWER_UNIT = 0x606;
        private const uint MSR_PKG_POWER_LIMIT = 0x610;
        private const uint MSR_PKG_ENERGY_STATUS = 0x611;
        private const uint MSR_TEMPERATURE_TARGET = 0x1A2;
        private const uint IA32_PACKAGE_THERM_STATUS = 0x1B1;
        private const ulong PL1Mask = 0x7FFF;

        private uint _lastEnergy;
        private DateTime _lastEnergyTime;

        public CpuInfoFunctionsMSR()
        {
            _lastEnergy = (uint)MsrDriver.Read(MSR_PKG_ENERGY_STATUS);
            _lastEnergyTime = DateTime.UtcNow;
        }

        /// <summary> Watts per power-limit step: 1 / 2^(bits 3:0). </summary>
        private decimal PowerUnit
        {
            get { return 1m / (1UL << (int)(MsrDriver.Read(MSR_RAPL_POWER_UNIT) & 0xF)); }
        }

        /// <summary> Joules per energy-counter step: 1 / 2^(bits 12:8). </summary>
        private decimal EnergyUnit
        {
            get { return 1m / (1UL << (int)((MsrDriver.Read(MSR_RAPL_POWER_UNIT) >> 8) & 0x1F)); }
        }

        public decimal GetCpuPL1()
        {
            return (MsrDriver.Read(MSR_PKG_POWER_LIMIT) & PL1Mask) * PowerUnit;
        }

        /// <summary>
        /// The energy the counter gained since the last call, over the time between them.
        /// </summary>
        public decimal GetCpuPower()
        {
            uint energy = (uint)MsrDriver.Read(MSR_PKG_ENERGY_STATUS);
            DateTime now = DateTime.UtcNow;
            decimal seconds = (decimal)(now - _lastEnergyTime).TotalSeconds;
            decimal power = seconds > 0 ? unchecked(energy - _lastEnergy) * EnergyUnit / seconds : 0;

            _lastEnergy = energy;
            _lastEnergyTime = now;
            return Math.Round(power, 2);
        }

        /// <summary> TjMax (bits 23:16 of the target) less the digital readout (bits 22:16). </summary>
        public decimal GetCpuTemperature()
        {
            ulong tjMax = (MsrDriver.Read(MSR_TEMPERATURE_TARGET) >> 16) & 0xFF;
            ulong readout = (MsrDriver.Read(IA32_PACKAGE_THERM_STATUS) >> 16) & 0x7F;
            return (decimal)tjMax - readout;
        }

        /// <summary> Bit 0 of the package thermal status. </summary>
        public bool GetCpuThrottling()
        {
            return (MsrDriver.Read(IA32_PACKAGE_THERM_STATUS) & 1) != 0;
        }

        public void TunePL1(decimal targetPL1)
        {
            ulong field = (ulong)Math.Round(targetPL1 / PowerUnit) & PL1Mask;
            MsrDriver.Write(MSR_PKG_POWER_LIMIT, (MsrDriver.Read(MSR_PKG_POWER_LIMIT) & ~PL1Mask) | field);
        }

        public bool SanityCheck()
        {
            return MsrDriver.Read(MSR_RAPL_POWER_UNIT) != 0;
        }

        public Enum.CpuInfoType GetCpuInfoType() { return Enum.CpuInfoType.MSR; }
    }
}
