/*
 * Runs a background loop that reads system data on each pass, keeps the stored PL1 in line with
 * the hardware value, picks a GPU power state for the current performance mode, and sets the fan
 * level on one of every five tuning calls. The fan level is the highest of three table lookups:
 * smoothed CPU temperature, GPU temperature and IR temperature. MonitorThread does the one-time
 * setup and then stays in AlgoPowerControlDynamic until IsRunning goes false or a system-data read
 * fails. SetPerformanceMode loads the fan table and smoothing factors that the lookups read.
 * EWMA_CPU_Temp, _fanControlCounter and _lastFanSpeed carry state from one pass to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using MIRIVO.Cross.Logging;
using MIRIVO.Cross.PerformanceControl;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.CommonLib.AppData;
using static MIRIVO.Cross.CommonLib.AppData.PerformanceControlStorageDataHelper;

using MIRIVO.Bg.PerformanceControl.Model.Struct;
using MIRIVO.Bg.PerformanceControl.Model.Enum;

namespace MIRIVO.Bg.PerformanceControl.Model
{
    public class AdaptivePowerControlV3 : AdaptivePowerControlV2
    {
        /// <summary>
        /// Counts FanControlTuning calls modulo 5. Fan speeds are only recomputed when it is 0, so
        /// the first call computes them at once.
        /// </summary>
        protected int _fanControlCounter;

        /// <summary>
        /// Smoothed CPU temperature, updated on every FanControlTuning call and used by
        /// CpuFanTuning in place of the raw reading. It stays at 0 until ResetParameters seeds it,
        /// so without a reset it climbs from 0 at the Lamda_Increase rate.
        /// </summary>
        protected double EWMA_CPU_Temp;

        /// <summary>
        /// Last value passed to SetFanLevel. The initial -1 never matches a computed target, so the
        /// first result is always applied. CpuFanTuning also reads it to hold a speed near a band
        /// edge.
        /// </summary>
        protected int _lastFanSpeed = -1;

        /// <summary>
        /// One-time setup, in this order: check the CPU interface, count the fans, apply the
        /// default PL1, then apply the stored mode's settings. It then blocks in the control loop.
        /// Any exception is logged and the thread ends.
        /// </summary>
        public override void MonitorThread(object data)
        {
            try
            {
                BgLoggingHelper.Log("Enter MonitorThread()", LoggingLevel.Debug);

                // On a failed check it waits one short interval and then continues without
                // checking again.
                if (!_cpuInfoFunctions.SanityCheck())
                {
                    System.Threading.Thread.Sleep(PowerContext.Settings.IntervalAlgoShort);
                }

                GetNumOfFan();

                SetPL1DefaultValue(true);
                // Called with no argument, it applies the stored mode, including the fan table and
                // EWMA factors. It must run before the loop, because FanControlTuning reads those
                // settings.
                SetPerformanceMode();

                BgLoggingHelper.Log("Finish setting initial PL1");

                // Main algorithm
                BgLoggingHelper.Log("\nStart Dynamic Algo...");
                AlgoPowerControlDynamic();
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"{e}", LoggingLevel.Error);
            }
        }

        protected void FanControlDebugLog(string log)
        {
            BgLoggingHelper.Log(log);
        }

        /// <summary>
        /// Main loop: refresh data, restore the stored PL1, set GPU state, run the IR step, refresh
        /// again, handle throttling, tune fans, save PL1, then sleep. It only exits when IsRunning
        /// turns false or GetSystemData fails.
        /// </summary>
        private void AlgoPowerControlDynamic()
        {
            // One context is reused for every pass and refilled by each GetSystemData call.
            var context = new PowerContext();
            var checkInterval = PowerContext.Settings.IntervalAlgoShort;
            decimal currentPL1 = 0;

            // Starts as null, so the first pass always sends a GPU command.
            GpuStatus? lastGpuStatus = null;
            string ssid = GetDeviceFeatureHelper.Ssid;
            _platform = GetPlatformHelper.SsidToPlatform(ssid);

            BgLoggingHelper.Log($"Running Algorithm_V3, isNvdiaGraphic: {IsNvidiaGraphic}", LoggingLevel.Info);

            while (IsRunning)
            {
                // Every pass waits on this handle before doing any work.
                _switchSettingCritialSection.WaitOne();
                try
                {
                    // Cycles through 0..ThrottlingRecorderLength-1. For example, with a length of
                    // 10 the value goes 9 -> 0.
                    _increaseCounter = (_increaseCounter + 1) % PowerContext.Settings.ThrottlingRecorderLength;

                    // A failed read breaks out of the loop for good, which ends the thread. It
                    // does not just skip this pass.
                    if (!GetSystemData(ref context)) break;
                    DebugLog($"AlgoPowerControlDynamic(), CpuPL1 = {context.CpuPL1}, CpuPower = {context.CpuPower}, " +
                             $"IsThrottling = {context.IsThrottling}, GpuUsage = {context.GpuUsage}, CpuTemp = {context.CpuTemp}, GpuTemp = {context.GpuTemp}");
                    DebugLog("AlgoPowerControlDynamic(), ThrottlingStatus = " + context.Status);
                    DebugLog($"isIrHandled : {isIRHandled}");
                    DebugLog($"EWMA_CPU_Temp : {EWMA_CPU_Temp}");

                    // A stored value of 0 counts as nothing stored. Any other stored value that
                    // differs from the hardware PL1 is written back to the hardware.
                    currentPL1 = Convert.ToDecimal(ReadPl1FromStorageInstance(StorageInfoInstance.Mode));
                    if (currentPL1 != 0 && currentPL1 != context.CpuPL1)
                    {
                        BgLoggingHelper.Log("PL1 setting was changed externally", LoggingLevel.Warn);
                        _cpuInfoFunctions.TunePL1(currentPL1);
                    }
                    // support independent graphics card only
                    if (IsNvidiaGraphic && IsGraphicsCardMaxQ)
                    {
                        DetermineGpuScenario(ref context);
                    }

                    // Picks the GPU state for the mode. In Performance mode a CpuPower below 35
                    // gives PPABOnOnly. Otherwise GpuUsage above GpuUsageThreshold gives
                    // TGPandPPABOn and anything else gives TGPandPPABOff. For example, CpuPower 40
                    // with usage over the threshold gives TGPandPPABOn.
                    if (!isIRHandled && IsNvidiaGraphic)
                    {
                        switch (StorageInfoInstance.Mode)
                        {
                            case PerformanceMode.Default:
                                currentGpuStatus = GpuStatus.PPABOnOnly;
                                break;
                            case PerformanceMode.Performance:
                                currentGpuStatus = context.CpuPower < 35 ? GpuStatus.PPABOnOnly
                                                    : context.GpuUsage > GpuUsageThreshold ? GpuStatus.TGPandPPABOn : GpuStatus.TGPandPPABOff;
                                break;
                            case PerformanceMode.Cool:
                                currentGpuStatus = GpuStatus.TGPandPPABOff;
                                break;
                            case PerformanceMode.Quiet:
                                currentGpuStatus = GpuStatus.TGPandPPABOff;
                                break;
                        }
                        // The command is only sent when the state changes, so a state that holds
                        // steady is not resent on every pass.
                        if (!lastGpuStatus.HasValue || lastGpuStatus != currentGpuStatus)
                        {
                            lastGpuStatus = currentGpuStatus;
                            SetGpuCommand(currentGpuStatus);
                        }
                    }

                    IrAdjustAlgorithm(ref context, ref isIRHandled);

                    // Data is read a second time after the IR step, so the throttling handling and
                    // the temperature list work on values taken after it.
                    if (!GetSystemData(ref context)) break;
                    UpdateCpuTempList(ref context);

                    // NoThrottling does nothing while the IR step is handling things. Any other
                    // status leaves checkInterval unchanged.
                    switch (context.Status)
                    {
                        case ThrottlingStatus.NoThrottling:
                            {
                                if (!isIRHandled)
                                {
                                    ProcessThrottlingNo(ref context);
                                    checkInterval = PowerContext.Settings.IntervalAlgoShort;
                                }
                                break;
                            }
                        case ThrottlingStatus.Throttling:
                            {
                                ProcessThrottlingYes(ref context);
                                checkInterval = PowerContext.Settings.IntervalAlgoShort;
                                break;
                            }
                    }

                    // The saved value is the PL1 read back after the adjustments. When the
                    // gaming-mode check fails, NvidiaHeroMaxQPL1 is saved instead; it is only
                    // stored here and not written to the hardware.
                    currentPL1 = _cpuInfoFunctions.GetCpuPL1();
                    if (!CheckIsPassGamingModeCriteria(ref context, currentPL1))
                    {
                        currentPL1 = PowerContext.Settings.NvidiaHeroMaxQPL1;
                    }

                    FanControlTuning(ref context);

                    DebugLog($"AlgoPowerControlDynamic(), save to storage (key: {RegKeyPL1},{StorageInfoInstance.Mode.ToString()}), lastValuePL1 = {currentPL1}");
                    // The next pass compares the hardware PL1 against this stored value.
                    SetDataToStorage(StorageInfoInstance.Mode, currentPL1);

                    // The sleep is inside the try, so a pass that throws skips the sleep and the
                    // next pass starts at once.
                    System.Threading.Thread.Sleep(checkInterval);
                }
                catch (Exception e)
                {
                    BgLoggingHelper.Log($"Algorithm process error: {e}", LoggingLevel.Error);
                }
                // FM heartbeat
                lock (_threadAliveCounterLock)
                {
                    // Heartbeat counter. It is incremented after every pass, including passes that
                    // threw, but not when the loop exits through break.
                    _threadAliveCounter++;
                }
            }
        }

        /// <summary>
        /// Computes EWMA = λ·T + (1−λ)·EWMA, using Lamda_Increase when the reading is at or above
        /// the average and Lamda_Decrease when it is below. For example, with λ = 0.5, an average
        /// of 60 and a reading of 80, the new average is 70. This lets the average rise and fall at
        /// different rates.
        /// </summary>
        protected void CalculateEWMA(ref PowerContext context)
        {
            if (context.CpuTemp >= EWMA_CPU_Temp)
            {
                EWMA_CPU_Temp = (PowerContext.Settings.Lamda_Increase * context.CpuTemp) + (1 - PowerContext.Settings.Lamda_Increase) * EWMA_CPU_Temp;
            }
            else
            {
                EWMA_CPU_Temp = (PowerContext.Settings.Lamda_Decrease * context.CpuTemp) + (1 - PowerContext.Settings.Lamda_Decrease) * EWMA_CPU_Temp;
            }
        }

        /// <summary>
        /// The EWMA is updated on every call, but fan speeds are computed only when the counter is
        /// 0. The target is the largest of the CPU, GPU and IR lookups, and it is sent only when it
        /// differs from the last value sent. Any exception is logged as a warning.
        /// </summary>
        protected void FanControlTuning(ref PowerContext context)
        {
            try
            {
                CalculateEWMA(ref context);
                if (_fanControlCounter == 0)
                {
                    var cpuFanSpeed = CpuFanTuning();
                    var gpuFanSpeed = GpuFanTuning(ref context);
                    var irFanSpeed = IrFanTuning();
                    DebugLog($"lastFanSpeed: {_lastFanSpeed}");
                    FanControlDebugLog($"===== Fan Control: EWMA_CPU_Temp : {Convert.ToInt32(EWMA_CPU_Temp)}C, GpuTemp:{context.GpuTemp}C, IrTemp: {irTemperature}C=====");
                    FanControlDebugLog($"===== Fan Control: Calculated fan result: CPU: {cpuFanSpeed}rpm, GPU: {gpuFanSpeed}rpm, IR: {irFanSpeed}rpm =====");
                    // Takes the maximum of the three values. For example, CPU 3, GPU 2 and IR 4
                    // give 4.
                    var targetFanSpeed = cpuFanSpeed > gpuFanSpeed ? (cpuFanSpeed > irFanSpeed ? cpuFanSpeed : irFanSpeed) : (gpuFanSpeed > irFanSpeed ? gpuFanSpeed : irFanSpeed);
                    if (targetFanSpeed != _lastFanSpeed)
                    {
                        // The second argument is the target minus 2, floored at 0. A target of 3
                        // gives 1, and a target of 1 gives 0.
                        SetFanLevel(targetFanSpeed, (targetFanSpeed - 2) >= 0 ? targetFanSpeed - 2 : 0);
                        _lastFanSpeed = targetFanSpeed;
                    }
                }
                // This line sits inside the try, so an exception above skips the increment. The
                // counter then stays at 0 and the lookup is retried on the next call.
                _fanControlCounter = (_fanControlCounter + 1) % 5;
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"FanControlTuning() Error: {e}", LoggingLevel.Warn);
            }
        }

        /// <summary>
        /// Looks up the fan speed for the smoothed CPU temperature. At or below the first threshold
        /// it returns the first speed, and at or above the last threshold it returns the last
        /// speed. Otherwise it finds the band i where T[i] ≤ EWMA &lt; T[i+1] and returns speed[i].
        /// If the fan is already at speed[i+1], it stays there while the EWMA is in the upper half
        /// of the band. Example with thresholds 50/60/70 and speeds 1/2/3: an EWMA of 57 keeps
        /// speed 2 if the fan is already at 2, and otherwise gives 1.
        /// </summary>
        protected int CpuFanTuning()
        {
            try
            {
                if (EWMA_CPU_Temp <= PowerContext.Settings.FanTable.Fan_Table_CPU_Temperature_List.FirstOrDefault())
                {
                    return PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List.FirstOrDefault();
                }

                if (EWMA_CPU_Temp >= PowerContext.Settings.FanTable.Fan_Table_CPU_Temperature_List.LastOrDefault())
                {
                    return PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List.LastOrDefault();
                }

                // The loop bound comes from the speed list, so a temperature list of a different
                // length can make the indexing throw. That case is handled by the catch below.
                for (int i = 0; i < (PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List.Count - 1); i++)
                {
                    if (EWMA_CPU_Temp >= PowerContext.Settings.FanTable.Fan_Table_CPU_Temperature_List[i] && EWMA_CPU_Temp < PowerContext.Settings.FanTable.Fan_Table_CPU_Temperature_List[i + 1])
                    {
                        if (_lastFanSpeed == PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List[i + 1])
                        { // maintain fan speed
                            return EWMA_CPU_Temp < ((PowerContext.Settings.FanTable.Fan_Table_CPU_Temperature_List[i] + PowerContext.Settings.FanTable.Fan_Table_CPU_Temperature_List[i + 1]) / 2) ? PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List[i] : PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List[i + 1];
                        }
                        return PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List[i];
                    }
                }
                // Only reached when no band matches, for example when the temperature list is not
                // in ascending order.
                return PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List.FirstOrDefault();
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"CpuFanTuning() Error: {e}", LoggingLevel.Debug);
                // On any error it returns the last speed entry.
                return PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List.LastOrDefault();
            }
        }

        /// <summary>
        /// Same band lookup as the CPU one, but it uses the raw GPU temperature and has no hold at
        /// band edges. When IsNvidiaGraphic is false it returns the first GPU speed.
        /// </summary>
        protected int GpuFanTuning(ref PowerContext context)
        {
            try
            {
                if (IsNvidiaGraphic)
                {
                    if (context.GpuTemp <= PowerContext.Settings.FanTable.Fan_Table_GPU_Temperature_List.FirstOrDefault())
                    {
                        return PowerContext.Settings.FanTable.Fan_Table_GPU_Fan_Speed_List.FirstOrDefault();
                    }

                    if (context.GpuTemp >= PowerContext.Settings.FanTable.Fan_Table_GPU_Temperature_List.LastOrDefault())
                    {
                        return PowerContext.Settings.FanTable.Fan_Table_GPU_Fan_Speed_List.LastOrDefault();
                    }

                    for (int i = 0; i < (PowerContext.Settings.FanTable.Fan_Table_GPU_Fan_Speed_List.Count - 1); i++)
                    {
                        if (context.GpuTemp >= PowerContext.Settings.FanTable.Fan_Table_GPU_Temperature_List[i] && context.GpuTemp < PowerContext.Settings.FanTable.Fan_Table_GPU_Temperature_List[i + 1])
                        {
                            return PowerContext.Settings.FanTable.Fan_Table_GPU_Fan_Speed_List[i];
                        }
                    }
                }
                return PowerContext.Settings.FanTable.Fan_Table_GPU_Fan_Speed_List.FirstOrDefault();
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"GpuFanTuning() Error: {e}", LoggingLevel.Warn);
                return PowerContext.Settings.FanTable.Fan_Table_GPU_Fan_Speed_List.LastOrDefault();
            }
        }

        /// <summary>
        /// Same band lookup on irTemperature, with no hold at band edges. On an error it returns
        /// the last IR speed entry.
        /// </summary>
        protected int IrFanTuning()
        {
            try
            {
                if (irTemperature <= PowerContext.Settings.FanTable.Fan_Table_IR_Temperature_List.FirstOrDefault())
                {
                    return PowerContext.Settings.FanTable.Fan_Table_IR_Fan_Speed_List.FirstOrDefault();
                }

                if (irTemperature >= PowerContext.Settings.FanTable.Fan_Table_IR_Temperature_List.LastOrDefault())
                {
                    return PowerContext.Settings.FanTable.Fan_Table_IR_Fan_Speed_List.LastOrDefault();
                }

                for (int i = 0; i < (PowerContext.Settings.FanTable.Fan_Table_IR_Fan_Speed_List.Count - 1); i++)
                {
                    if (irTemperature >= PowerContext.Settings.FanTable.Fan_Table_IR_Temperature_List[i] && irTemperature < PowerContext.Settings.FanTable.Fan_Table_IR_Temperature_List[i + 1])
                    {
                        return PowerContext.Settings.FanTable.Fan_Table_IR_Fan_Speed_List[i];
                    }
                }
                return PowerContext.Settings.FanTable.Fan_Table_IR_Fan_Speed_List.FirstOrDefault();
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"IrFanTuning() Error: {e}", LoggingLevel.Warn);
                return PowerContext.Settings.FanTable.Fan_Table_IR_Fan_Speed_List.LastOrDefault();
            }
        }

        /// <summary>
        /// If a JSON payload is given, it is copied into StorageInfoInstance without PL1 and
        /// published under the storage lock. A malformed payload throws before the try is reached.
        /// The method then switches settings to the mode and makes sure byte 2 of the GPU setting
        /// is 1 in Default or Performance mode. Last, it applies IR thresholds and fan settings
        /// from a SliderOptionMap entry.
        /// </summary>
        public override void SetPerformanceMode(string parameters = null)
        {
            if (parameters != null)
            {
                var info = JsonConvert.DeserializeObject<Information>(parameters);
                StorageInfoInstance.CloneWithoutPL1(info);
                lock (_storageCritialSection)
                {
                    PerformanceControlStorageDataHelper.StorageInfo = StorageInfoInstance;
                }
            }

            try
            {
                var performanceMode = StorageInfoInstance.Mode;
                BgLoggingHelper.Log($"Change to {performanceMode} mode", LoggingLevel.Info);
                PowerContext.SwitchSetting(performanceMode);

                // Get Slidermap
                var ppselect = new Dictionary<PerformanceMode, Parameter>()
                {
                    { PerformanceMode.Default , StorageInfoInstance.Default},
                    { PerformanceMode.Performance , StorageInfoInstance.Performance},
                    { PerformanceMode.Cool , StorageInfoInstance.Cool},
                    { PerformanceMode.Quiet , StorageInfoInstance.Quiet},
                };

                // [Set GPS]
                if (performanceMode == PerformanceMode.Default || performanceMode == PerformanceMode.Performance)
                {
                    byte[] gpuSettingList = GetGpuStatus();

                    // Writes only when byte 2 is not already 1. The other three bytes are written
                    // back unchanged.
                    if (gpuSettingList[2] != 1)
                    {
                        SetGpuStatus(gpuSettingList[0], gpuSettingList[1], 1, gpuSettingList[3]);
                    }
                }

                // Auto mode uses the last SliderOptionMap entry. Otherwise the entry is picked by
                // SliderValue; for example, SliderValue 2 uses SliderOptionMap[2]. An index out of
                // range throws and is logged by the catch below.
                if (ppselect[performanceMode].IsAuto == true)
                {
                    SetIrParameters(PowerContext.Settings.SliderOptionMap.Last().IrOverheatThreshold,
                        PowerContext.Settings.SliderOptionMap.Last().IrGpsThreshold,
                        PowerContext.Settings.SliderOptionMap.Last().IrPl1Threshold,
                        PowerContext.Settings.SliderOptionMap.Last().IrReleaseThreshold);
                    SetFanParameters(PowerContext.Settings.SliderOptionMap.Last());
                }
                else
                {
                    SetIrParameters(PowerContext.Settings.SliderOptionMap[ppselect[performanceMode].SliderValue].IrOverheatThreshold,
                        PowerContext.Settings.SliderOptionMap[ppselect[performanceMode].SliderValue].IrGpsThreshold,
                        PowerContext.Settings.SliderOptionMap[ppselect[performanceMode].SliderValue].IrPl1Threshold,
                        PowerContext.Settings.SliderOptionMap[ppselect[performanceMode].SliderValue].IrReleaseThreshold);
                    SetFanParameters(PowerContext.Settings.SliderOptionMap[ppselect[performanceMode].SliderValue]);
                }
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"SetPerformanceControlMode error: {e}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Copies the fan table and the three smoothing factors into the shared settings.
        /// CpuFanTuning, GpuFanTuning, IrFanTuning and CalculateEWMA use them from their next call.
        /// </summary>
        protected void SetFanParameters(SliderMap slidermap)
        {
            try
            {
                PowerContext.Settings.FanTable = slidermap.FanTable;
                PowerContext.Settings.Lamda_Increase = slidermap.Lamda_Increase;
                PowerContext.Settings.Lamda_Decrease = slidermap.Lamda_Decrease;
                PowerContext.Settings.Lamda_Idle = slidermap.Lamda_Idle;
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"SetFanParameters() error: {e}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Sets the average to the current CPU reading, so it does not have to ramp up from an old
        /// value. If the reading fails, the average is left as it was and a warning is logged.
        /// </summary>
        public override void ResetParameters()
        {
            try
            {
                var cpuTemp = Convert.ToDouble(_cpuInfoFunctions.GetCpuTemperature());
                FanControlDebugLog($"=== Reset EWMA -> {cpuTemp} ===");
                EWMA_CPU_Temp = cpuTemp;
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"ResetParameters error: {e}", LoggingLevel.Warn);
            }
        }
    }
}
