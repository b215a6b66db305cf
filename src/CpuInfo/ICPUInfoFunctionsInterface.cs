/*
 * Declares the contract for a CPU backend: reading PL1, power, temperature and throttling, tuning
 * PL1, running a sanity check and reporting its CpuInfoType.
 */
using MIRIVO.Bg.PerformanceControl.Model.Const;

namespace MIRIVO.Bg.PerformanceControl.Model.CpuInfo
{
    /// <summary>
    /// CPU関係の関数群のインターフェイス
    /// </summary>
    public interface ICpuInfoFunctionsInterface
    {
        decimal GetCpuPL1();
        decimal GetCpuPower();
        decimal GetCpuTemperature();
        bool GetCpuThrottling();

        void TunePL1(decimal targetPL1);

        bool SanityCheck();

        /// <summary>
        /// タイプを返す
        /// </summary>
        Enum.CpuInfoType GetCpuInfoType();
    }
}
