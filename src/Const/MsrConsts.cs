/*
 * Defines string keys for RAM, network, GPU and CPU measurements, and each value is the same text
 * as its identifier. The class holds no state and no methods; it only names the keys. Because the
 * keys are const, their values are copied into any assembly that uses them when it is compiled, so
 * changing a value means rebuilding those callers.
 */
namespace MIRIVO.Bg.PerformanceControl.Model.Const
{
    /// <summary>
    /// Because the class is static, it cannot be instantiated and only groups the keys.
    /// </summary>
    public static class MsrConsts
    {
        /// <summary>
        /// Memory has four separate keys: used, total, usage and free. Usage therefore has a key of
        /// its own and is not derived from the others here.
        /// </summary>
        public const string RAM_USED = "RAM_USED";
        public const string RAM_TOTAL = "RAM_TOTAL";
        public const string RAM_USAGE = "RAM_USAGE";
        public const string RAM_FREE = "RAM_FREE";
        /// <summary>
        /// Download and upload are two separate network keys.
        /// </summary>
        public const string NETWORK_DOWNLOAD = "NETWORK_DOWNLOAD";
        public const string NETWORK_UPLOAD = "NETWORK_UPLOAD";
        /// <summary>
        /// The GPU keys start with the adapter name, then cover clock, temperature, load, power,
        /// memory and PCIe. The GPU_ prefix keeps them apart from CPU keys with the same suffix,
        /// such as GPU_CLOCK_CORE and CPU_CLOCK_CORE.
        /// </summary>
        public const string GPU_NAME = "GPU_NAME";
        public const string GPU_CLOCK_CORE = "GPU_CLOCK_CORE";
        public const string GPU_CLOCK_MEMORY = "GPU_CLOCK_MEMORY";
        public const string GPU_CLOCK_SHADER = "GPU_CLOCK_SHADER";
        public const string GPU_CLOCK_SOC = "GPU_CLOCK_SOC";
        public const string GPU_TEMP_GPU = "GPU_TEMP_GPU";
        public const string GPU_TEMP_CORE = "GPU_TEMP_CORE";
        public const string GPU_TEMP_BOARD = "GPU_TEMP_BOARD";
        public const string GPU_TEMP_MEMORY = "GPU_TEMP_MEMORY";
        public const string GPU_TEMP_POWERSUPPLY = "GPU_TEMP_POWERSUPPLY";
        public const string GPU_LOAD_CORE = "GPU_LOAD_CORE";
        public const string GPU_LOAD_FRAMEBUFFER = "GPU_LOAD_FRAMEBUFFER";
        public const string GPU_LOAD_VIDEOENG = "GPU_LOAD_VIDEOENG";
        public const string GPU_LOAD_BUS = "GPU_LOAD_BUS";
        public const string GPU_LOAD_MEMORY = "GPU_LOAD_MEMORY";
        public const string GPU_POWER = "GPU_POWER";
        public const string GPU_MEMORY_USED = "GPU_MEMORY_USED";
        public const string GPU_MEMORY_FREE = "GPU_MEMORY_FREE";
        public const string GPU_MEMORY_TOTAL = "GPU_MEMORY_TOTAL";
        public const string GPU_MEMORY_USAGE = "GPU_MEMORY_USAGE";
        public const string GPU_PCIE_RX = "GPU_PCIE_RX";
        public const string GPU_PCIE_TX = "GPU_PCIE_TX";
        /// <summary>
        /// The CPU keys cover identity, load, clock, temperature, power and voltage, and end with
        /// the entries after CPU_VOLTAGE_CORE.
        /// </summary>
        public const string CPU_VENDOR = "CPU_VENDOR";
        public const string CPU_NAME = "CPU_NAME";
        public const string CPU_CORES = "CPU_CORES";
        public const string CPU_THREADSPERCORE = "CPU_THREADSPERCORE";
        public const string CPU_LOAD_CORE = "CPU_LOAD_CORE";
        public const string CPU_LOAD_ALL = "CPU_LOAD_ALL";
        public const string CPU_CLOCK_CORE = "CPU_CLOCK_CORE";
        public const string CPU_CLOCK_BUS = "CPU_CLOCK_BUS";
        public const string CPU_TEMP_CORE = "CPU_TEMP_CORE";
        public const string CPU_TEMP_PACKAGE = "CPU_TEMP_PACKAGE";
        public const string CPU_TEMP_TCTL = "CPU_TEMP_TCTL";
        public const string CPU_TEMP_CCD = "CPU_TEMP_CCD";
        public const string CPU_TEMP_CCD_MAX = "CPU_TEMP_CCD_MAX";
        public const string CPU_TEMP_CCD_AVERAGE = "CPU_TEMP_CCD_AVERAGE";
        public const string CPU_POWER_PACKAGE = "CPU_POWER_PACKAGE";
        public const string CPU_POWER_CORE = "CPU_POWER_CORE";
        public const string CPU_POWER_GRAPHICS = "CPU_POWER_GRAPHICS";
        public const string CPU_POWER_DRAM = "CPU_POWER_DRAM";
        public const string CPU_POWER_CORE_ALL = "CPU_POWER_CORE_ALL";
        public const string CPU_VOLTAGE_CORE = "CPU_VOLTAGE_CORE";
        public const string CPU_ARCH_CAPABILITY = "CPU_ARCH_CAPABILITY";
        /// <summary>
        /// The order of the keys does not matter, because each const has an explicit value, so new
        /// keys can be inserted anywhere.
        /// </summary>
        public const string CPU_RE_INITIALIZATION = "CPU_RE_INITIALIZATION";
        public const string CPU_PL1_BOOST_PERIOD = "CPU_PL1_BOOST_PERIOD";
        public const string CPU_PL2_BOOST_PERIOD = "CPU_PL2_BOOST_PERIOD";
    }
}
