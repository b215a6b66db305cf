using MIRIVO.Cross.Logging;

namespace MIRIVO.Bg.PerformanceControl.Model.CpuInfo
{
    /// <summary>
    /// For platforms without a CPU backend: every reading is 0 and nothing is tuned.
    /// </summary>
    public class CpuInfoFunctionsDummy : ICpuInfoFunctionsInterface
    {
        public decimal GetCpuPL1() { return 0; }
        public decimal GetCpuPower() { return 0; }
        public decimal GetCpuTemperature() { return 0; }
        public bool GetCpuThrottling() { return false; }

        public void TunePL1(decimal targetPL1)
        {
            BgLoggingHelper.Log($"CpuInfoFunctionsDummy: no CPU backend, PL1 {targetPL1} not applied", LoggingLevel.Debug);
        }

        public bool SanityCheck() { return false; }

        public Enum.CpuInfoType GetCpuInfoType() { return Enum.CpuInfoType.Dummy; }
    }
}
