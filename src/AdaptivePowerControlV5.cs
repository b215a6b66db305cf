/*
 * Runs a background loop that tunes the CPU PL1 value, GPU status commands and the fan level from
 * CPU, GPU and IR temperature readings, adding a lookup from fan level to rpm to
 * AdaptivePowerControlV4. MonitorThread does the one-time setup and then passes control to
 * AlgoPowerControlDynamic, which loops while IsRunning and picks either a light idle path or a
 * full control path on each cycle. The full path fills one PowerContext, which is passed by
 * reference through the IR, throttling, gaming-criteria and fan steps, and then saves the
 * resulting PL1 for the current mode. SetPerformanceMode applies a mode, at startup or from a JSON
 * request, and sets the slider, IR and fan parameters that the loop then uses.
 */
using MIRIVO.Bg.PerformanceControl.Model.Const;
using MIRIVO.Bg.PerformanceControl.Model.Enum;
using MIRIVO.Bg.PerformanceControl.Model.Struct;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.PerformanceControl;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MIRIVO.Bg.PerformanceControl.Model
{
    public class AdaptivePowerControlV5 : AdaptivePowerControlV4
    {
        #region Member Variable
        /// <summary>
        /// Counts idle cycles modulo idlePeriod. Sensors are read only when it is 0. It is not
        /// reset when the loop leaves the idle path, so it continues from where it stopped.
        /// </summary>
        private int idleCounter = 0;
        /// <summary>
        /// With a value of 5, the idle path reads CPU and GPU temperature on cycles 0, 5, 10, and
        /// so on.
        /// </summary>
        private const int idlePeriod = 5;
        /// <summary>
        /// Rows of fan level and rpm. It is built in MonitorThread before the loop starts, and
        /// GetFan2RpmWithBiosTable reads it.
        /// </summary>
        private SwFanControlTable fanTable = null;
        #endregion

        #region Override functions
        /// <summary>
        /// Setup runs only if SanityCheck passes. Otherwise the method returns without starting the
        /// loop. The fan table is built just before AlgoPowerControlDynamic, which blocks until
        /// IsRunning turns false or a read fails. Any exception during setup is logged, and the
        /// thread then ends.
        /// </summary>
        public override void MonitorThread(object data)
        {
            try
            {
                MIRIVO.Cross.Logging.BgLoggingHelper.Log("Enter MonitorThread()");
                if (_cpuInfoFunctions.SanityCheck())
                {
                    GetNumOfFan();
                    SetPL1DefaultValue(true);
                    SetPerformanceMode();
                    Cross.Logging.BgLoggingHelper.Log("Finish setting initial PL1");
                    //read fan speed mapping table
                    fanTable = new SwFanControlTable(GetFanSpeedMappingTable());

                    Cross.Logging.BgLoggingHelper.Log("\nStart Dynamic Algo...");
                    AlgoPowerControlDynamic();
                }
            }
            catch (Exception ex)
            {
                MIRIVO.Cross.Logging.BgLoggingHelper.Log($"{ex}", Cross.Logging.LoggingLevel.Error);
            }
        }
        #endregion

        #region Private functions
        /// <summary>
        /// Dynamic Algoritm, protected that IA PL1 + GT0Freq &lt; 35W 
        /// </summary>
        private void AlgoPowerControlDynamic()
        {
            // A single context object is reused across cycles, so values from the previous cycle
            // stay in place until GetSystemData overwrites them.
            PowerContext context = new PowerContext();
            int intervalAlgoShort = PowerContext.Settings.IntervalAlgoShort;
            decimal lastValuePL1;
            // Starts as null, so the first GPU status computed always counts as a change and is
            // sent once.
            GpuStatus? lastGpuValue = null;
            _platform = GetPlatformHelper.SsidToPlatform(GetDeviceFeatureHelper.Ssid);
            Cross.Logging.BgLoggingHelper.Log($"Running Algorithm_V5, isNvdiaGraphic: {IsNvidiaGraphic}", Cross.Logging.LoggingLevel.Info);
            while (IsRunning)
            {
                // Each cycle waits on this handle before it reads settings, so a settings switch
                // and a cycle do not run over each other through it.
                _switchSettingCritialSection.WaitOne();

                try
                {
                    //idle condition by temperature
                    if (EWMA_CPU_Temp < PowerContext.Settings.FanTable.Fan_Table_CPU_Temperature_List.FirstOrDefault() &&
                        context.GpuTemp < PowerContext.Settings.FanTable.Fan_Table_GPU_Temperature_List.FirstOrDefault() &&
                        irTemperature < PowerContext.Settings.FanTable.Fan_Table_IR_Temperature_List.FirstOrDefault())
                    {
                        //don't do control check every cycle
                        #region every 5 cycles
                        if (idleCounter == 0)
                        {
                            // Idle means the EWMA CPU temperature, the GPU temperature and the IR
                            // temperature are all below the first entries of their fan-table
                            // temperature lists. If a list is empty, FirstOrDefault gives 0, and a
                            // positive temperature is never counted as idle.
                            DebugLog("=== idle case ===");
                            decimal cpuTemp = _cpuInfoFunctions.GetCpuTemperature();
                            // A reading of exactly 0 counts as a failed read. The EWMA is left
                            // unchanged, and after XtuErrorReturnMaxCount failures in a row the
                            // controller stops.
                            if (cpuTemp == 0)
                            {
                                XtuErrorReturnCount++;
                                Cross.Logging.BgLoggingHelper.Log($"XTU return 0 {XtuErrorReturnCount} times", Cross.Logging.LoggingLevel.Warning);
                                if (XtuErrorReturnCount >= XtuErrorReturnMaxCount)   //approximately 2 minutes
                                {
                                    Stop();
                                }
                            }
                            else
                            {
                                // Any good reading clears the run of failures, so only failures in
                                // a row lead to Stop.
                                XtuErrorReturnCount = 0;
                                context.CpuTemp = Convert.ToDouble(cpuTemp);
                                // Example: with Lamda_Idle 0.2, a new reading of 50 and
                                // EWMA_CPU_Temp of 40, the result is 0.2*50 + 0.8*40 = 42.
                                EWMA_CPU_Temp = (PowerContext.Settings.Lamda_Idle * context.CpuTemp + (1 - PowerContext.Settings.Lamda_Idle) * EWMA_CPU_Temp);
                            }

                            var task = Task.Run(async () =>
                            {
                                return await SystemPerformanceHelper.GetTemperature(MirivoHsaConsts.SystemType.GPU);
                            });
                            // Reading Result blocks this monitor thread until the GPU reading
                            // completes. A failure comes back as an AggregateException and is
                            // caught by the loop's catch.
                            var gpuTemp = task.Result;
                            context.GpuTemp = Convert.ToDouble(gpuTemp);

                            DebugLog("EWMA_CPU_Temp: " + EWMA_CPU_Temp + ", GpuTemp: " + context.GpuTemp);
                        }
                        idleCounter = (idleCounter + 1) % idlePeriod;

                        if (_irSensorCounter == 0)
                        {
                            irTemperature = GetIRSensorValue();
                        }
                        // The IR sensor keeps its own counter, so IR temperature is sampled every
                        // IrSensorPeriod idle cycles, independent of idlePeriod.
                        _irSensorCounter = (_irSensorCounter + 1) % IrSensorPeriod;

                        //fan control
                        if (_lastFanSpeed != PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List.FirstOrDefault())
                        {
                            // While idle, the fan is held at the lowest CPU fan-speed entry. The
                            // value is written only when it differs from _lastFanSpeed, so the
                            // same level is not sent again on every cycle.
                            int fanLevel = PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List.FirstOrDefault();
                            int rpm = GetFan2RpmWithBiosTable(fanLevel);
                            SetFanLevel(fanLevel, rpm);
                            _lastFanSpeed = fanLevel;
                        }
                        #endregion
                    }
                    else   //Normal Case
                    {
                        DebugLog("=== Not idle case ===");
                        // Advances the position in the throttling record on each normal cycle.
                        _increaseCounter = (_increaseCounter + 1) % PowerContext.Settings.ThrottlingRecorderLength;
                        // A failed read breaks out of the while loop and ends the algorithm. It
                        // also skips the sleep and the alive-counter increment.
                        if (!GetSystemData(ref context)) { break; }

                        DebugLog($"AlgoPowerControlDynamic(), CpuPL1 = {context.CpuPL1}, CpuPower = {context.CpuPower}, " +
                            $"IsThrottling = {context.IsThrottling}, GpuUsage = {context.GpuUsage}, CpuTemp = {context.CpuTemp}," +
                            $" GpuTemp = {context.GpuTemp}, IR temp = {irTemperature}");
                        DebugLog("isIrHandled : " + isIRHandled);
                        DebugLog("EWMA_CPU_Temp : " + EWMA_CPU_Temp);

                        //check external event: PL1 is changed externally
                        lastValuePL1 = Convert.ToDecimal(ReadPl1FromStorageInstance(StorageInfoInstance.Mode));
                        // A stored value of 0 is ignored. A nonzero stored PL1 that differs from
                        // the context's PL1 is applied to the CPU with TunePL1.
                        if (lastValuePL1 != default && lastValuePL1 != context.CpuPL1)
                        {
                            //Apply the externally changed PL1.
                            Cross.Logging.BgLoggingHelper.Log("PL1 setting was changed externally", Cross.Logging.LoggingLevel.Warning);
                            _cpuInfoFunctions.TunePL1(lastValuePL1);
                        }

                        //check external event: nv gpu power is changed
                        if (IsNvidiaGraphic && IsGraphicsCardMaxQ)
                        {
                            DetermineGpuScenario(ref context);
                        }

                        //always update GPU status
                        if (!isIRHandled && IsNvidiaGraphic)
                        {
                            // The status is recomputed only while IR handling is not active. A
                            // mode that no case covers leaves currentGpuStatus as it was.
                            switch (StorageInfoInstance.Mode)
                            {
                                case PerformanceMode.Default:
                                    {
                                        currentGpuStatus = GpuStatus.PPABOnOnly;
                                        break;
                                    }
                                case PerformanceMode.Performance:
                                    {
    #region HighPerformance GPU Status
                                        // Example in Performance mode: CpuPower 40 with GPU usage
                                        // above GpuUsageThreshold gives TGPandPPABOn. CpuPower 30
                                        // gives PPABOnOnly whatever the GPU usage is.
                                        if (context.CpuPower < 35)
                                        {
                                            currentGpuStatus = GpuStatus.PPABOnOnly;
                                        }
                                        else if (context.GpuUsage > GpuUsageThreshold)
                                        {
                                            currentGpuStatus = GpuStatus.TGPandPPABOn;
                                        }
                                        else
                                        {
                                            currentGpuStatus = GpuStatus.PPABOnOnly;
                                        }
    #endregion
                                        break;
                                    }
                                case PerformanceMode.Cool:
                                    {
                                        currentGpuStatus = GpuStatus.TGPandPPABOff;
                                        break;
                                    }
                                case PerformanceMode.Quiet:
                                    {
                                        currentGpuStatus = GpuStatus.TGPandPPABOff;
                                        break;
                                    }
                                default:
                                    {
                                        break;
                                    }
                            }
                            // The lifted nullable comparison treats null as unequal to any status.
                            // A command is sent only on the first cycle or when the status
                            // changes.
                            if ((!(lastGpuValue == currentGpuStatus)))
                            {
                                lastGpuValue = currentGpuStatus;
                                //bff should remember current status
                                SetGpuCommand(currentGpuStatus);
                            }
                        }

                        //adjust algorithm by IR (Overheating and PL1)
                        IrAdjustAlgorithm(ref context, ref isIRHandled);

                        //reget data
                        if (!GetSystemData(ref context)) { break; }

                        //update cpu temp
                        UpdateCpuTempList(ref context);

                        //Check if is throttling
                        switch (context.Status)
                        {
                            // IR handling can change isIRHandled, and the data is read again
                            // afterwards. This lets the throttling step work on a sample taken
                            // after the IR adjustment rather than before it. No-throttling
                            // processing is skipped while IR handling is active, but throttling
                            // processing always runs. Any other status is left untouched.
                            case ThrottlingStatus.NoThrottling:
                                if (!isIRHandled)
                                {
                                    ProcessThrottlingNo(ref context);
                                    intervalAlgoShort = PowerContext.Settings.IntervalAlgoShort;
                                }
                                break;
                            case ThrottlingStatus.Throttling:
                                ProcessThrottlingYes(ref context);
                                intervalAlgoShort = PowerContext.Settings.IntervalAlgoShort;
                                break;
                        }
                    
                        //only IA PL1 is limited <= 35W.
                        lastValuePL1 = _cpuInfoFunctions.GetCpuPL1();

                        //Check if IA PL1 + GT0 Frequency > 35W
                        if (!CheckIsPassGamingModeCriteria(ref context, lastValuePL1))
                        {
                            // Only the value to be saved is replaced by the NvidiaHeroMaxQPL1
                            // setting here. On the next normal cycle, the external-change check
                            // compares this stored value with context.CpuPL1 and tunes the CPU to
                            // it if they differ.
                            lastValuePL1 = PowerContext.Settings.NvidiaHeroMaxQPL1;
                        }


                        //Fan Control
                        FanControlTuningWithBiosTable(ref context);

                        //save to storage
                        DebugLog($"AlgoPowerControlDynamic(), save to storage (key: {RegKeyPL1},{StorageInfoInstance.Mode.ToString()}), lastValuePL1 = {lastValuePL1}");
                        SetDataToStorage(StorageInfoInstance.Mode, lastValuePL1);
                    }
                    // Sleep is inside the try, so a cycle that throws moves straight on to the
                    // next cycle without pausing.
                    Thread.Sleep(intervalAlgoShort);
                }
                #region exception handling
                catch (Exception ex)
                {
                    MIRIVO.Cross.Logging.BgLoggingHelper.Log($"Algorithm process error: {ex}", Cross.Logging.LoggingLevel.Error);
                }
                #endregion
                // Incremented after every pass, including passes that failed, and only while the
                // shared lock is held.
                lock (_threadAliveCounterLock)
                {
                    _threadAliveCounter += 1;
                }
            }
        }

        /// <summary>
        /// Updates the EWMA values on every call, but picks a fan level only when
        /// _fanControlCounter is 0, which is once every five calls. The level chosen is the largest
        /// of the CPU, GPU and IR tuning results. It is written only when it differs from
        /// _lastFanSpeed. Errors are logged as warnings and do not stop the main loop.
        /// </summary>
        protected void FanControlTuningWithBiosTable(ref PowerContext context)
        {
            try
            {
                CalculateEWMA(ref context);

                if (_fanControlCounter == 0)
                {
                    int cpuFanLevel = CpuFanTuning();
                    int gpuFanLevel = GpuFanTuning(ref context);
                    int irFanLevel = IrFanTuning();

                    DebugLog($"lastFanSpeed: {_lastFanSpeed}");
                    FanControlDebugLog(
                                    $"===== Fan Control: EWMA_CPU_Temp : {Convert.ToInt32(EWMA_CPU_Temp)}C, " +
                                    $"GpuTemp:{context.GpuTemp}C, IrTemp: {irTemperature}C=====");
                    FanControlDebugLog($"===== Fan Control: Calculated fan result: CPU: {cpuFanLevel}rpm, " +
                        $"GPU: {gpuFanLevel}rpm, IR: {irFanLevel}rpm =====");

                    int finalFanSpeed;
                    // Example: CPU 4, GPU 6 and IR 5 take the else branch, and since 6 > 5 the
                    // result is 6. When CPU and GPU are equal, the else branch still returns the
                    // larger of GPU and IR.
                    if (cpuFanLevel > gpuFanLevel)
                    {
                        finalFanSpeed = (cpuFanLevel > irFanLevel) ? (cpuFanLevel) : (irFanLevel);
                    }
                    else
                    {
                        finalFanSpeed = (gpuFanLevel > irFanLevel) ? (gpuFanLevel) : (irFanLevel);
                    }

                    if (finalFanSpeed != _lastFanSpeed)
                    {
                        int rpm = GetFan2RpmWithBiosTable(finalFanSpeed);
                        SetFanLevel(finalFanSpeed, rpm);
                        _lastFanSpeed = finalFanSpeed;
                    }
                }
                // This counter is separate from idleCounter, so the fan steps follow only the
                // normal-path cycles.
                _fanControlCounter = (_fanControlCounter + 1) % 5;
            }
            catch (Exception ex)
            {
                MIRIVO.Cross.Logging.BgLoggingHelper.Log($"FanControlTuningWithBiosTable() Error: {ex}",
                                                        Cross.Logging.LoggingLevel.Warning);
            }
        }

        /// <summary>
        /// Finds the first table row whose first element equals the level and returns its second
        /// element as rpm. When no row matches, or the table has not been built, the lookup throws
        /// and the catch returns the level minus 2, floored at 0. For example, a missing level 5
        /// gives 3, and a missing level 1 gives 0.
        /// </summary>
        protected int GetFan2RpmWithBiosTable(int cpuFanLevel)
        {
            try
            {
                return fanTable.Levels.Where(sublist => sublist[0] == cpuFanLevel).
                                       FirstOrDefault().ToList()[1];
            }
            catch
            {
                MIRIVO.Cross.Logging.BgLoggingHelper.Log($"GetFan2RpmWithBiosTable(): no specific fan speed: {cpuFanLevel} in BIOS table",
                                                       Cross.Logging.LoggingLevel.Warning);
                return ((cpuFanLevel - 2) >= 0) ? (cpuFanLevel - 2) : 0;
            }
        }
        #endregion

        #region default function
        public override void SetPerformanceMode(string parameters = null)
        {
            // A null argument means the current StorageInfoInstance is used unchanged, as on
            // startup. Deserialization runs before the try, so malformed JSON throws to the caller
            // instead of being logged here.
            if (parameters != null)      //called by pipeserver (external event)
            {
                //OEM detect different mode and set to go
                var storageInfo = JsonConvert.DeserializeObject<PerformanceControlStorageDataHelper.Information>(parameters);
                // The stored PL1 is kept while all other fields are copied. The shared StorageInfo
                // is then replaced only while _storageCritialSection is held.
                StorageInfoInstance.CloneWithoutPL1(storageInfo);
                lock (_storageCritialSection)
                {
                    PerformanceControlStorageDataHelper.StorageInfo = StorageInfoInstance;
                }
            }

            try
            {
                var mode = StorageInfoInstance.Mode;
                MIRIVO.Cross.Logging.BgLoggingHelper.Log($"Change to {mode} mode", Cross.Logging.LoggingLevel.Info);

                //Set GPU slider
                PowerContext.SwitchSetting(mode);

                //Set Fan Control
                var storageMap = new Dictionary<PerformanceMode, PerformanceControlStorageDataHelper.Parameter>()
                {
                    { PerformanceMode.Default, StorageInfoInstance.Default},
                    { PerformanceMode.Performance, StorageInfoInstance.Performance},
                    { PerformanceMode.Cool, StorageInfoInstance.Cool},
                    { PerformanceMode.Quiet, StorageInfoInstance.Quiet}
                };

                // In Default and Performance modes, the four GPU status bytes are read back. If
                // the third byte is not 1, they are written again with only that byte set to 1 and
                // the other three bytes unchanged.
                if (mode == PerformanceMode.Default || mode == PerformanceMode.Performance)
                {
                    byte[] result = GetGpuStatus();
                    if (result[2] != 1)
                    {
                        SetGpuStatus(result[0],
                            result[1],
                            1,
                            result[3]);
                    }
                }

                // Auto mode uses the last slider option. Otherwise SliderValue is the index. A
                // mode missing from storageMap, or an index out of range, throws and is logged by
                // the catch below.
                SliderMap sliderOption = (storageMap[mode].IsAuto) ?
                                                 PowerContext.Settings.SliderOptionMap.Last() :
                                                 PowerContext.Settings.SliderOptionMap[storageMap[mode].SliderValue];
                SetIrParameters(sliderOption.IrOverheatThreshold, sliderOption.IrGpsThreshold,
                    sliderOption.IrPl1Threshold, sliderOption.IrReleaseThreshold);

                #region AdaptivePowerControlV4 function
                SetFanParameters(sliderOption);

                // The fan mode is set only for the XTU and MSR CPU info types. Other types keep
                // whatever fan mode they already had.
                if (_cpuInfoFunctions.GetCpuInfoType() == CpuInfoType.XTU ||
                    _cpuInfoFunctions.GetCpuInfoType() == CpuInfoType.MSR)  //do fan, also check CPL issue
                {
                    SetFanMode(sliderOption.FanMode);   //when idle, do set here
                }
                #endregion
            }
            catch (Exception ex)
            {
                MIRIVO.Cross.Logging.BgLoggingHelper.Log($"SetPerformanceControlMode error: {ex}", Cross.Logging.LoggingLevel.Error);
            }
        }
        #endregion
    }
}
