using System;

namespace MIRIVO.Bg.PerformanceControl.Model.Enum
{
    /// <summary>
    /// XTU monitoring ID
    /// </summary>
    public enum XTUMonitorID : uint
    {
        /// <summary>
        /// Values are fixed IDs that must match those the tuning library expects; CPUTemperature
        /// sits in a different number range from the others.
        /// </summary>
        CPUTemperature = 0xA100_0001,
        ThermalThrottling = 3,
        CPUPackagePower = 1000,
    }
    /// <summary>
    /// XTU tuning ID
    /// </summary>
    public enum XTUTuningID
    {
        /// <summary>
        /// PL2 has the lower ID of the two.
        /// </summary>
        PL1 = 48,
        PL2 = 47,
    }
}
