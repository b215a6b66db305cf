using System.Collections.Generic;
using Newtonsoft.Json.Linq;

using MIRIVO.Cross.PerformanceControl;

namespace MIRIVO.Bg.PerformanceControl.Model.Struct
{
    /// <summary>
    /// A platform's power-control settings. Intervals are in milliseconds, power in watts and
    /// temperatures in degrees Celsius.
    /// </summary>
    public class PowerSettings
    {
        public int IntervalAlgoShort;
        public int IntervalHeartbeat;

        public decimal PL1DefaultValueI5;
        public decimal NbPL1UpperBound;
        public decimal NbPL1LowerBound;
        public decimal NbBatteryDrainPL1;
        public decimal Increase;
        public decimal Decrease;
        public double PL1DeltaValue;
        public double WorkingRatioPL1;
        public double CpuIncreaseCriteriaTemperature;
        public double CpuThrottlingCriteriaTemperature;

        public int ThrottlingRecorderLength;
        public int ThrottlingDecreaseRecorderLength;
        public int ThrottlingStatusCriteria;

        public decimal NvidiaHeroMaxQPL1;
        public double NvidiaHeroMaxQGpuUsageThreshold;
        public GpuSettings GpuSettings;

        public int IrSensorThreshold;
        public int IrOverheatThreshold;
        public int IrGpsThreshold;
        public int IrPl1Threshold;
        public int IrReleaseThreshold;

        public FanTable FanTable;
        public double Lamda_Increase;
        public double Lamda_Decrease;
        public double Lamda_Idle;

        public List<SliderMap> SliderOptionMap;

        /// <summary>
        /// Per mode, the values that SwitchSetting makes current.
        /// </summary>
        public Dictionary<PerformanceMode, JObject> Modes;
    }

    public class GpuSettings
    {
        public double UsageThreshold;
        public int DataLengthCount;
    }

    /// <summary>
    /// One slider option: fan mode, skin temperature, IR thresholds and fan control parameters.
    /// </summary>
    public class SliderMap
    {
        public int FanMode;
        public int ChassisTemperature;
        public int IrOverheatThreshold;
        public int IrGpsThreshold;
        public int IrPl1Threshold;
        public int IrReleaseThreshold;
        public FanTable FanTable;
        public double Lamda_Increase;
        public double Lamda_Decrease;
        public double Lamda_Idle;
    }

    /// <summary>
    /// Fan levels by temperature; each temperature list is ascending and as long as its level list.
    /// </summary>
    public class FanTable
    {
        public List<int> Fan_Table_CPU_Temperature_List;
        public List<int> Fan_Table_CPU_Fan_Speed_List;
        public List<int> Fan_Table_GPU_Temperature_List;
        public List<int> Fan_Table_GPU_Fan_Speed_List;
        public List<int> Fan_Table_IR_Temperature_List;
        public List<int> Fan_Table_IR_Fan_Speed_List;
    }
}
