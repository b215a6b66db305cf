/*
 * Lists the kinds of CPU backend; XTU is an alias that shares Xtu's value.
 */
namespace MIRIVO.Bg.PerformanceControl.Model.Enum
{
    public enum CpuInfoType
    {
        Xtu,
        XTU = Xtu,
        Wmi,
        Dummy,
        MSR,
    }
}
