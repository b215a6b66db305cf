/*
 * Adds an idle path to the power-control loop: while the smoothed CPU temperature and the IR
 * reading are both under the first entries of the fan table, a pass only samples sensors at
 * reduced rates and holds the fan at the table's first speed. Otherwise a pass runs the full cycle
 * of system reads, PL1 check, GPU mode command, IrAdjustAlgorithm, throttling handling and
 * FanControlTuning, then saves PL1. EWMA_CPU_Temp, irTemperature and _irSensorCounter are shared
 * by both paths, so readings taken in one path decide when the other takes over.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Newtonsoft.Json;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.PerformanceControl;

using MIRIVO.Bg.PerformanceControl.Model.Enum;
using MIRIVO.Bg.PerformanceControl.Model.Struct;

namespace MIRIVO.Bg.PerformanceControl.Model
{
    /// <summary>
    /// Cail 4.1 modification version
    /// </summary>
    public class AdaptivePowerControlV4 : AdaptivePowerControlV3
    {
        /// <summary>
        /// Counts idle passes; the CPU temperature is read only when it is 0, so once every
        /// idlePeriod (5) idle passes. It keeps its value across non-idle passes.
        /// </summary>
        private int idleCounter = 0;
        private const int idlePeriod = 5;

        #region --Methods--
        /// <summary>
        /// Monitor CPU utilization, and dynamic change PPT value
        /// </summary>
        /// <param name="data"></param>
        public override void MonitorThread(object data)
        {
            try
            {
                BgLoggingHelper.Log("Enter MonitorThread()");
                // A failed SanityCheck ends the thread at once, without setup or the loop.
                if (_cpuInfoFunctions.SanityCheck())
                {
                    //because testing laptop stopping sleep before bios setting ppt value, has override the bios default, 
                    //it is a non-working memory in the BIOS level.
                    //It may defect the bug in the product.
                    GetNumOfFan();
                    //second boot set flag is BIOS PL1
                    SetPL1DefaultValue();

                    // Called without JSON, so it only re-applies the stored mode.
                    SetPerformanceMode();

                    BgLoggingHelper.Log("Finish setting initial PL1");

                    BgLoggingHelper.Log("\nStart Dynamic Algo...");
                    AlgoPowerControlDynamic();
                }
            }
            catch (System.Exception e)
            {
                BgLoggingHelper.Log($"{e}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Each pass waits on the switch-setting handle, takes the idle or full branch, sleeps, and
        /// raises _threadAliveCounter under its lock; every threadPeriod assignment uses
        /// IntervalAlgoShort.
        /// </summary>
        private void AlgoPowerControlDynamic()
        {
            var context = new PowerContext();
            int threadPeriod = PowerContext.Settings.IntervalAlgoShort;

            decimal lastValuePL1;

            GpuStatus? gpuStatusPrev = null;
            var sSid = GetDeviceFeatureHelper.Ssid;
            _platform = GetPlatformHelper.SsidToPlatform(sSid);
            BgLoggingHelper.Log($"Running Algorithm_V4, isNvdiaGraphic: {IsNvidiaGraphic}", LoggingLevel.Info);
            while (IsRunning)
            {
                _switchSettingCritialSection.WaitOne();
                try
                {
                    // Idle when both values are below the first table entries; FirstOrDefault
                    // gives 0 for an empty list, which makes this test fail for non-negative
                    // readings.
                    if (EWMA_CPU_Temp < PowerContext.Settings.FanTable.Fan_Table_CPU_Temperature_List.FirstOrDefault()
                        && irTemperature < PowerContext.Settings.FanTable.Fan_Table_IR_Temperature_List.FirstOrDefault())
                    {
                        if(idleCounter == 0)
                        {
                            DebugLog("=== idle case ===");
                            // The CPU temperature is read directly rather than through
                            // GetSystemData, so idle passes skip the full system read.
                            var lastCpuTemp = _cpuInfoFunctions.GetCpuTemperature();
                            // A 0 reading counts as an error; after XtuErrorReturnMaxCount sampled
                            // zeros in a row Stop() is called, and any non-zero reading resets the
                            // count.
                            if (lastCpuTemp == 0)
                            {
                                XtuErrorReturnCount++;
                                BgLoggingHelper.Log($"XTU return 0 {XtuErrorReturnCount} times", LoggingLevel.Warn);
                                if (XtuErrorReturnCount >= XtuErrorReturnMaxCount) { Stop(); }
                            }
                            else
                            {
                                XtuErrorReturnCount = 0;
                                context.CpuTemp = Convert.ToDouble(lastCpuTemp);
                                // Idle smoothing with Lamda_Idle, e.g. weight 0.2, EWMA 50 and
                                // reading 60 give 0.2*60 + 0.8*50 = 52.
                                EWMA_CPU_Temp = (PowerContext.Settings.Lamda_Idle * context.CpuTemp) + ((1 - PowerContext.Settings.Lamda_Idle) * EWMA_CPU_Temp);
                            }
                            DebugLog($"EWMA_CPU_Temp: {EWMA_CPU_Temp}");
                        }
                        
                        idleCounter = (idleCounter + 1) % idlePeriod;

                        // IR is sampled on the same 30-pass cadence and shared counter as
                        // IrAdjustAlgorithm, so irTemperature keeps updating while idle and can
                        // end idling.
                        if(_irSensorCounter == 0) {
                            irTemperature = GetIRSensorValue();
                        }
                        _irSensorCounter = (_irSensorCounter + 1) % IrSensorPeriod;

                        // The fan is set only when the table's first speed differs from the last
                        // one sent; the second level is two lower, floored at 0, so speed 3 gives
                        // (3, 1) and speed 1 gives (1, 0).
                        if (_lastFanSpeed != PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List.FirstOrDefault())
                        {
                            int fanSpeed = PowerContext.Settings.FanTable.Fan_Table_CPU_Fan_Speed_List.FirstOrDefault();
                            SetFanLevel(fanSpeed, (fanSpeed - 2) >= 0 ? (fanSpeed - 2) : 0);
                            _lastFanSpeed = fanSpeed;
                        }
                    }
                    else
                    {
                        DebugLog("=== Not idle case ===");
                        _increaseCounter = (_increaseCounter + 1) % PowerContext.Settings.ThrottlingRecorderLength;

                        //=== Data Preset ===
                        if (!GetSystemData(ref context))
                        {
                            // Breaks out of the loop, ending the thread.
                            break;
                        }
                        DebugLog($"AlgoPowerControlDynamic(), CpuPL1 = {context.CpuPL1}, CpuPower = {context.CpuPower}, " +
                            $"IsThrottling = {context.IsThrottling}, GpuUsage = {context.GpuUsage}, CpuTemp = {context.CpuTemp},"
                            + $" GpuTemp = {context.GpuTemp}, IR temp = {irTemperature}");
                        DebugLog($"isIrHandled : {isIRHandled}");
                        DebugLog($"EWMA_CPU_Temp : {EWMA_CPU_Temp}");

                        // A stored PL1 of zero skips the external-change check below.
                        lastValuePL1 = Convert.ToDecimal(ReadPl1FromStorageInstance(StorageInfoInstance.Mode));

                        if (lastValuePL1 != 0 && lastValuePL1 != context.CpuPL1)
                        {
                            BgLoggingHelper.Log($"PL1 setting was changed externally", LoggingLevel.Warn);
                            _cpuInfoFunctions.TunePL1(lastValuePL1);
                        }

                        //--Dynamic TGP set by Scenario---
                        if (IsNvidiaGraphic && IsGraphicsCardMaxQ)
                        {
                            DetermineGpuScenario(ref context);
                        }

                        //=== Gpu Init Preset, Switch mode when the power mode is switched ===
                        if (!isIRHandled && IsNvidiaGraphic)
                        {
                            var mode = StorageInfoInstance.Mode;
                            // !Hero_Max-Q model
                            // CAIL will take the authority of Turbo_Max bits setting
                            switch (mode)
                            {
                                //Default mode PPAB on
                                case PerformanceMode.Default:
                                    currentGpuStatus = GpuStatus.PPABOnOnly;
                                    break;
                                //Performance mode PPAB on
                                case PerformanceMode.Performance:
                                    if (context.CpuPower < 35)
                                    {
                                        currentGpuStatus = GpuStatus.PPABOnOnly;
                                    }
                                    else
                                    {
                                        currentGpuStatus = (context.GpuUsage > GpuUsageThreshold) ? GpuStatus.PPABOnOnly : GpuStatus.Idle;
                                    }
                                    break;
                                //Cool mode TGP off, PPAB off
                                case PerformanceMode.Cool:
                                    currentGpuStatus = GpuStatus.TGPandPPABOff;
                                    break;
                                //Quiet mode TGP off, PPAB off
                                case PerformanceMode.Quiet:
                                    currentGpuStatus = GpuStatus.TGPandPPABOff;
                                    break;
                                default:
                                    break;
                            }
                            if (gpuStatusPrev == null || (currentGpuStatus != gpuStatusPrev))
                            {
                                gpuStatusPrev = currentGpuStatus;
                                SetGpuCommand(currentGpuStatus);
                            }
                        }
                        // Runs on every non-idle pass because it sets and clears isIRHandled.
                        IrAdjustAlgorithm(ref context, ref isIRHandled);

                        //=== Get system info ===
                        if (!GetSystemData(ref context))
                        {
                            // The second read lets the throttling step see values after the IR
                            // step's changes.
                            break;
                        }
                        UpdateCpuTempList(ref context);

                        //=== Mode Code ===
                        switch (context.Status)
                        {
                            case ThrottlingStatus.NoThrottling:

                                // While IR handling is active, PL1 is left to IrAdjustAlgorithm.
                                if (!isIRHandled)
                                {
                                    ProcessThrottlingNo(ref context);
                                    threadPeriod = PowerContext.Settings.IntervalAlgoShort; // 1sec
                                }

                                break;

                            case ThrottlingStatus.Throttling:
                                ProcessThrottlingYes(ref context);
                                threadPeriod = PowerContext.Settings.IntervalAlgoShort; // 1sec
                                break;
                        }
                        

                        lastValuePL1 = _cpuInfoFunctions.GetCpuPL1();

                        if (!CheckIsPassGamingModeCriteria(ref context, lastValuePL1))
                        {
                            //set PL1 to default PL1 (heroMax)
                            lastValuePL1 = PowerContext.Settings.NvidiaHeroMaxQPL1;
                        }


                        // Fan tuning runs after the PL1 and GPU decisions and before PL1 is saved.
                        FanControlTuning(ref context);
                        //---
                        DebugLog($"AlgoPowerControlDynamic(), save to storage (key: {PowerControlBase.RegKeyPL1},{StorageInfoInstance.Mode.ToString()}), lastValuePL1 = {lastValuePL1}");
                        SetDataToStorage(StorageInfoInstance.Mode, lastValuePL1);
                    }

                    // Both branches share this sleep; a pass that throws skips it.
                    Thread.Sleep(threadPeriod);
                }
                catch (Exception e)
                {
                    BgLoggingHelper.Log($"Algorithm process error: {e}", LoggingLevel.Error);
                }

                lock (_threadAliveCounterLock)
                {
                    _threadAliveCounter++;
                }
            }

            //thread finished
        }
        #endregion
    }
}
