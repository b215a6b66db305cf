// Stand-in for the driver that reads and writes the CPU's model-specific registers. Registers come
// from the "msr" section of the device file ("0x610": number or hex string); a written register is
// kept and read back. The package energy counter (0x611) advances at the "packagePower" watts of
// the same section, in the energy unit of 0x606.
using System;
using Newtonsoft.Json.Linq;

using Stubs;

namespace MsrAccess
{
    public static class MsrDriver
    {
        private const uint RaplPowerUnit = 0x606;
        private const uint PackageEnergyStatus = 0x611;

        private static readonly object EnergyLock = new object();
        private static decimal _joules;
        private static DateTime _lastEnergyTime = DateTime.UtcNow;

        public static ulong Read(uint register)
        {
            if (register == PackageEnergyStatus)
            {
                return EnergyCounter();
            }
            JToken value = DeviceFile.Get("msr", $"0x{register:X}");
            if (value == null)
            {
                return 0;
            }
            return value.Type == JTokenType.String ? Convert.ToUInt64((string)value, 16) : (ulong)value;
        }

        public static void Write(uint register, ulong value)
        {
            DeviceFile.Set("msr", $"0x{register:X}", value);
        }

        private static ulong EnergyCounter()
        {
            lock (EnergyLock)
            {
                DateTime now = DateTime.UtcNow;
                _joules += (decimal)(now - _lastEnergyTime).TotalSeconds * ((decimal?)DeviceFile.Get("msr", "packagePower") ?? 0);
                _lastEnergyTime = now;
                decimal energyUnit = 1m / (1UL << (int)((Read(RaplPowerUnit) >> 8) & 0x1F));
                return (ulong)(_joules / energyUnit) & 0xFFFFFFFF;
            }
        }
    }
}
