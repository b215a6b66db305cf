namespace MIRIVO.Bg.PerformanceControl.Model.Const
{
    /// <summary> CPU PCI index numbers </summary>
    public enum PCI_INDEX : uint
    {
        /// <summary> Gets AMD CPU temperature of the package </summary>
        AMD_PCI_17_TEMP_PACKAGE = 0xFF170000,

        /// <summary> VENDOR </summary>
        AMD_PCI_10_DEVICE_VENDOR = 0xFF100000,

        /// <summary> SMU </summary>
        AMD_PCI_10_TEMP_SMU = 0xFF100001,

        /// <summary> Misc. </summary>
        AMD_PCI_10_TEMP_MISC = 0xFF100002,

        /// <summary> Clock Frequency </summary>
        AMD_PCI_10_CLOCK_FREQUENCY = 0xFF100003,
    }
}
