/*
 * Runs a background loop that keeps adjusting the CPU power limit (PL1) and GPU commands from CPU
 * power, CPU and GPU temperature, GPU usage and an IR sensor reading, and stores the resulting PL1
 * for the active performance mode. MonitorThread does the one-time setup and then hands control to
 * AlgoPowerControlDynamic, which repeats until IsRunning turns false or a sensor read fails. Each
 * pass reads sensors with GetSystemData and brings hardware PL1 back to the stored value. It then
 * picks a GPU command for the mode and lets CheckIfHandledByIrSensor take the pass if it acts.
 * Otherwise it runs ProcessThrottlingNo or ProcessThrottlingYes by throttling status, caps PL1
 * through CheckIsPassGamingModeCriteria, and writes PL1 back with SetDataToStorage. State carried
 * between passes lives in one PowerContext passed by ref and in the fields below.
 */
using MIRIVO.Bg.PerformanceControl.Model.Const;
using MIRIVO.Bg.PerformanceControl.Model.Enum;
using MIRIVO.Bg.PerformanceControl.Model.Struct;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.CommonLib.SysInfoHsaClient.Wmi;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.PerformanceControl;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PowerContext = MIRIVO.Bg.PerformanceControl.Model.Struct.PowerContext;

namespace MIRIVO.Bg.PerformanceControl.Model
{
    /// <summary>
    /// Overrides the PowerControlBase storage, mode and fan hooks, and keeps the loop's
    /// cross-iteration counters, flags and IR baselines in instance fields.
    /// </summary>
    public class AdaptivePowerControl : PowerControlBase
    {
        /// <summary>
        /// GPU usage percentage that must be strictly exceeded for the battery-drain rule in
        /// ProcessThrottlingNo and for choosing CurrentSettings in PERFORMANCE mode.
        /// </summary>
        protected const int GpuUsageThreshold = 80;
        /// <summary>
        /// SystemInformation.PowerStatus.BatteryLifePercent is a fraction between 0 and 1, so this
        /// means below 90 percent charge.
        /// </summary>
        protected const float BatteryLifeThreshold = 0.9f;
        /// <summary>
        /// Gaming mode turns on only when exactly this many heavy samples sit in the GPU window,
        /// and turns off only when the count equals GpuLightLoadingCountThreshold (zero). Counts in
        /// between leave isGamingMode unchanged, which gives the switch hysteresis.
        /// </summary>
        protected const int GpuHeavyLoadingCountThreshold = 10;
        protected const int GpuLightLoadingCountThreshold = 0;
        /// <summary>
        /// When the 3-sample CPU temperature average is below this and no earlier rule applies,
        /// ProcessThrottlingNo raises PL1 by 10 instead of Settings.Increase.
        /// </summary>
        protected const int CpuBoostIncreaseCriteriaTemperature = 80;

        /// <summary>
        /// Next slot to overwrite in the 3-slot CpuTempList ring. It wraps modulo 3 in
        /// UpdateCpuTempList.
        /// </summary>
        protected int _indexCpuTemp = 0;
        /// <summary>
        /// Cycles from 0 to ThrottlingRecorderLength-1, advanced once per loop pass.
        /// ProcessThrottlingNo raises PL1 only on passes where it is 0, so with a length of 30
        /// there is at most one raise every 30 passes.
        /// </summary>
        protected int _increaseCounter = 0;
        /// <summary>
        /// CheckIfHandledByIrSensor reads the sensor only when this is 0. On other calls it returns
        /// the remembered isIRHandled. It wraps modulo 60, or modulo 30 while isIRHeavy is set.
        /// </summary>
        protected int _irSensorCounter = 0;
        /// <summary>
        /// Written by CheckIfHandledByIrSensor through its ref parameter. While it is true, the
        /// loop skips its own per-mode GPU command choice.
        /// </summary>
        protected bool isIRHandled = false;
        /// <summary>
        /// Latched by DetermineGpuScenario and read by CheckIsPassGamingModeCriteria. It only
        /// changes on passes where the GPU window is full.
        /// </summary>
        protected bool isGamingMode = false;
        /// <summary>
        /// Last GPU command chosen. Both the loop's mode switch and the IR high-band handling write
        /// it, and the loop resends its own choice when they differ.
        /// </summary>
        protected GpuStatus currentGpuStatus;

        /// <summary>
        /// Baseline CPU and GPU temperatures taken when the IR reading first reaches the low band.
        /// Zero means no baseline yet, and both are reset to zero once the IR reading falls below
        /// the low band.
        /// </summary>
        private double _tempCpuForIR = 0;
        private double _tempGpuForIR = 0;
        /// <summary>
        /// Set when the IR reading is in the high band. It halves the IR check period from 60 to 30
        /// loop passes.
        /// </summary>
        private bool isIRHeavy = false;

        /// <summary>
        /// Thread entry that runs once. The setup order matters: PL1 is seeded from storage before
        /// the mode's fan and skin-temperature settings are applied, and then
        /// AlgoPowerControlDynamic blocks until the loop ends. Any exception from setup is logged
        /// and ends the thread.
        /// </summary>
        public override void MonitorThread(object data)
        {
            try
            {
                BgLoggingHelper.Log("Enter MonitorThread()", LoggingLevel.Dbg);

                if (!_cpuInfoFunctions.SanityCheck())
                {
                    // A failed sanity check only delays startup by one short interval; setup then
                    // continues without checking again.
                    Thread.Sleep(PowerContext.Settings.IntervalAlgoShort);
                }

                GetNumOfFan();
                SetPL1DefaultValue();
                SetPerformanceMode();

                BgLoggingHelper.Log("Finish setting initial PL1", LoggingLevel.Dbg);
                BgLoggingHelper.Log("\nStart Dynamic Algo...", LoggingLevel.Dbg);

                AlgoPowerControlDynamic();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("{0}", ex), LoggingLevel.Err);
            }
        }

        /// <summary>
        /// Handles a pass in NoThrottling status, either promoting the status to Throttling or
        /// computing a raised PL1. For example, with PL1 45 and WorkingRatioPL1 0.9, a power of
        /// 40.5 or more enters the raise branch. A lower power leaves PL1 as it is.
        /// </summary>
        protected void ProcessThrottlingNo(ref PowerContext context)
        {
            try
            {
                context.RestoreData();

                // Power within PL1 plus PL1DeltaValue while throttling means the CPU is held at
                // its limit. The status flips, so the next pass goes through ProcessThrottlingYes.
                if (context.CpuPower <= (context.CpuPL1 + (decimal)(PowerContext.Settings.PL1DeltaValue)) && context.IsThrottling)
                {
                    context.Status = ThrottlingStatus.Throttling;
                }
                else if (context.CpuPower >= context.CpuPL1 * (decimal)(PowerContext.Settings.WorkingRatioPL1))
                {
                    decimal incValue = PowerContext.Settings.Increase;
                    double tempAverage = context.CpuTempList.Average();

                    // The first matching rule sets the step. An average above
                    // CpuIncreaseCriteriaTemperature, or any flagged sample in the 30-sample
                    // window, gives a step of 1. Failing that, an average below 80 gives 10, and
                    // anything else keeps Settings.Increase.
                    if (tempAverage > PowerContext.Settings.CpuIncreaseCriteriaTemperature || context.Past30secThrottlingCount > 0)
                    {
                        incValue = 1M;
                    }
                    else if (tempAverage < CpuBoostIncreaseCriteriaTemperature)
                    {
                        incValue = 10;
                    }

                    // CPU "turbo congestion" happens when dTPP is loaded
                    // decrease PL1 to avoid this problem, 
                    // check if GPU loading is lower than 80 to avoid throtting in heavy cases.

                    decimal nextPL1 = context.CpuPL1 + incValue;

                    // Blocks this monitor thread until the asynchronous GPU usage query finishes.
                    // An exception from the query arrives wrapped in an AggregateException and is
                    // caught below.
                    double gpuUsage = Task.Run(async () => await SystemPerformanceHelper.GetPercentage(MirivoHsaConsts.SystemType.GPU)).Result;
                    float batLifePercentage = SystemInformation.PowerStatus.BatteryLifePercent;

                    // Battery-drain rule: with the GPU busy, battery below 90 percent and the
                    // raised value above NbBatteryDrainPL1, PL1 drops by 1 instead. For example,
                    // PL1 30 with step 10 gives 40; if the drain limit is 35, the result becomes
                    // 29.
                    if (gpuUsage > GpuUsageThreshold
                        && batLifePercentage < BatteryLifeThreshold
                        && nextPL1 > PowerContext.Settings.NbBatteryDrainPL1)
                    {
                        nextPL1 = context.CpuPL1 - 1;
                    }
                    else if (nextPL1 > PowerContext.Settings.NbPL1UpperBound)    // avoid to boost far from PL1
                    {
                        nextPL1 = PowerContext.Settings.NbPL1UpperBound;
                    }

                    // A false first condition short-circuits, so the gaming check runs only on
                    // raise passes. When that check fails, it has already tuned PL1 to its own
                    // cap, so a value is written to hardware either way.
                    if (_increaseCounter == 0 && CheckIsPassGamingModeCriteria(ref context, nextPL1))
                    {
                        _cpuInfoFunctions.TunePL1(nextPL1);
                    }
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("{0}", ex), LoggingLevel.Err);
            }
        }

        /// <summary>
        /// Samples GPU usage into a sliding window of 1 (above UsageThreshold) and 0 flags and
        /// latches isGamingMode from it. It also overwrites the GpuUsage that GetSystemData read
        /// earlier in the same pass. It is called only when IsGraphicsCardMaxQ is set.
        /// </summary>
        protected void DetermineGpuScenario(ref PowerContext context)
        {
            try
            {
                int heavyLoadingCount = 0;

                context.GpuUsage = Task.Run(async () => await SystemPerformanceHelper.GetPercentage(MirivoHsaConsts.SystemType.GPU)).Result;

                if (context.GpuUsage > PowerContext.Settings.GpuSettings.UsageThreshold)
                {
                    context.GpuList.Add(1);
                }
                else
                {
                    context.GpuList.Add(0);
                }

                // One sample is added per call, so dropping the oldest one keeps the window at no
                // more than DataLengthCount entries.
                if (context.GpuList.Count > PowerContext.Settings.GpuSettings.DataLengthCount)
                {
                    context.GpuList.RemoveAt(0);
                }

                heavyLoadingCount = context.GpuList.FindAll(x => x == 1).Count;

                // Decides only once the window is full. With a length of 10, ten heavy samples
                // turn gaming mode on, ten light ones turn it off, and a mix such as 7 of 10 keeps
                // the current value. If DataLengthCount were below 10, the heavy count could never
                // reach 10.
                if (context.GpuList.Count >= PowerContext.Settings.GpuSettings.DataLengthCount)
                {
                    if (heavyLoadingCount == GpuHeavyLoadingCountThreshold)
                    {
                        isGamingMode = true;
                    }
                    else if (heavyLoadingCount == GpuLightLoadingCountThreshold)
                    {
                        isGamingMode = false;
                    }
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("{0}", ex), LoggingLevel.Err);
            }
        }

        /// <summary>
        /// Counts flagged samples in the long window. ProcessThrottlingNo also uses this count to
        /// force a step of 1. Status is re-decided only once the window holds
        /// ThrottlingRecorderLength samples. For example, with criteria 5, six flags keep
        /// Throttling and five return to NoThrottling.
        /// </summary>
        protected void ProcessThrottlingList30s(ref PowerContext context)
        {
            try
            {
                var resultList = context.ThrottlingList30.FindAll(x => x == 1);

                context.Past30secThrottlingCount = resultList.Count;

                if (context.ThrottlingList30.Count >= PowerContext.Settings.ThrottlingRecorderLength)
                {
                    if (context.Past30secThrottlingCount > PowerContext.Settings.ThrottlingStatusCriteria)
                    {
                        context.Status = ThrottlingStatus.Throttling;
                    }
                    else
                    {
                        context.Status = ThrottlingStatus.NoThrottling;
                    }
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("{0}", ex), LoggingLevel.Err);
            }
        }

        /// <summary>
        /// Lowers PL1 by Settings.Decrease only when every sample in the short window is flagged,
        /// since the list is capped at ThrottlingDecreaseRecorderLength. BufferCount3s must also
        /// have reached that length.
        /// </summary>
        protected void ProcessThrottlingList3s(ref PowerContext context)
        {
            try
            {
                var resultList = context.ThrottlingList3.FindAll(x => x == 1);

                context.Past3secThrottlingCount = resultList.Count;

                if ((context.Past3secThrottlingCount >= PowerContext.Settings.ThrottlingDecreaseRecorderLength)
                    && context.BufferCount3s == PowerContext.Settings.ThrottlingDecreaseRecorderLength)
                {
                    // For example, with length 3, Decrease 2 and PL1 40, three consecutive flagged
                    // samples give 38. Resetting BufferCount3s below means the next decrease needs
                    // three more new samples.
                    decimal nextPL1 = context.CpuPL1 - (PowerContext.Settings.Decrease);
                    // The int cast drops any fractional part of NbPL1LowerBound before it is used
                    // as the floor.
                    int lowerBoundPL1 = (int)PowerContext.Settings.NbPL1LowerBound;

                    if (nextPL1 < lowerBoundPL1)
                    {
                        nextPL1 = lowerBoundPL1;
                    }

                    if (CheckIsPassGamingModeCriteria(ref context, nextPL1))
                    {
                        _cpuInfoFunctions.TunePL1(nextPL1);
                    }

                    // Resets even when the gaming check failed and tuned PL1 to its cap, so
                    // decreases never happen on back-to-back passes.
                    context.BufferCount3s = 0;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("{0}", ex), LoggingLevel.Err);
            }
        }

        /// <summary>
        /// Handles a pass in Throttling status. It records one sample into both windows, trims
        /// them, and then re-evaluates status. That status may fall back to NoThrottling for the
        /// next pass.
        /// </summary>
        protected void ProcessThrottlingYes(ref PowerContext context)
        {
            try
            {
                // A sample is flagged 1 only when power is within PL1 plus PL1DeltaValue and
                // IsThrottling is set. Power above that band records 0 even while throttling.
                if (context.CpuPower <= context.CpuPL1 + (decimal)(PowerContext.Settings.PL1DeltaValue))
                {
                    int convertValue = Convert.ToInt32(context.IsThrottling);
                    context.ThrottlingList30.Add(convertValue);
                    context.ThrottlingList3.Add(convertValue);
                }
                else
                {
                    context.ThrottlingList30.Add(0);
                    context.ThrottlingList3.Add(0);
                }

                if (context.ThrottlingList30.Count > PowerContext.Settings.ThrottlingRecorderLength)
                {
                    context.ThrottlingList30.RemoveAt(0);
                }

                if (context.ThrottlingList3.Count > PowerContext.Settings.ThrottlingDecreaseRecorderLength)
                {
                    context.ThrottlingList3.RemoveAt(0);
                }

                // Saturates at the short window length, so it counts new samples since the last
                // decrease without growing further.
                if (context.BufferCount3s < PowerContext.Settings.ThrottlingDecreaseRecorderLength)
                {
                    context.BufferCount3s++;
                }

                ProcessThrottlingList30s(ref context);

                // The short window only runs a decrease while the long window still reports
                // Throttling.
                if (context.Status == ThrottlingStatus.Throttling)
                {
                    ProcessThrottlingList3s(ref context);
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("{0}", ex), LoggingLevel.Err);
            }
        }

        /// <summary>
        /// Main control loop. It reuses one PowerContext so the windows and temperature ring
        /// persist across passes. A null lastGpuStatus forces the mode's GPU command to be sent on
        /// the next pass.
        /// </summary>
        private void AlgoPowerControlDynamic()
        {
            PowerContext CurrentContext = new PowerContext();
            int nextSleepMs = PowerContext.Settings.IntervalAlgoShort;
            decimal lastValuePL1 = 0;
            GpuStatus? lastGpuStatus = null;
            string ssid = GetDeviceFeatureHelper.Ssid;

            _platform = GetPlatformHelper.SsidToPlatform(ssid);

            BgLoggingHelper.Log("Running Algorithm_V1", LoggingLevel.Info);

            while (IsRunning)
            {
                // Each pass waits on _switchSettingCritialSection before reading or adjusting
                // anything, so the loop stalls while that handle is not signalled.
                _switchSettingCritialSection.WaitOne();
                try
                {
                    // Advanced before anything else, so it cycles even on passes handled by the IR
                    // sensor.
                    _increaseCounter = (_increaseCounter + 1) % PowerContext.Settings.ThrottlingRecorderLength;

                    // A failed sensor read leaves the loop for good, which ends the monitor thread
                    // and skips the alive counter for that pass.
                    if (!GetSystemData(ref CurrentContext)) { break; }

                    DebugLog(string.Format("{0}", DateTime.Now));
                    DebugLog(string.Format("AlgoPowerControlDynamic(), CpuPL1 = {0}, CpuPower = {1}, ",
                        CurrentContext.CpuPL1, CurrentContext.CpuPower)
                        + string.Format("IsThrottling = {0}, GpuUsage = {1}, CpuTemp = {2}",
                        CurrentContext.IsThrottling, CurrentContext.GpuUsage,
                        CurrentContext.CpuTemp));
                    DebugLog("AlgoPowerControlDynamic(), ThrottlingStatus = " + CurrentContext.Status.ToString());
                    DebugLog(string.Format("IR Threshold = {0}", PowerContext.Settings.IrSensorThreshold));
                    DebugLog(string.Format("isIrHandled : {0}", isIRHandled));
                    DebugLog(string.Format("isIrHeavy : {0}", isIRHeavy));

                    // A stored value of 0 counts as no record. Otherwise any mismatch, such as
                    // after a mode switch selects a different stored PL1, forces hardware back to
                    // the stored value. Later steps in this pass still use the CpuPL1 read before
                    // this tune.
                    lastValuePL1 = Convert.ToDecimal(ReadPl1FromStorageInstance(StorageInfoInstance.Mode));

                    if (lastValuePL1 != 0 && lastValuePL1 != CurrentContext.CpuPL1)
                    {
                        BgLoggingHelper.Log("PL1 setting was changed externally", LoggingLevel.Warn);
                        _cpuInfoFunctions.TunePL1(lastValuePL1);
                    }

                    if (IsGraphicsCardMaxQ)
                    {
                        DetermineGpuScenario(ref CurrentContext);
                    }

                    if (!isIRHandled)
                    {
                        DebugLog("check and set gpu command");

                        // The IR sensor sends its own GPU commands into currentGpuStatus; when it
                        // has, the mode's command is sent again.
                        if (lastGpuStatus != currentGpuStatus) { lastGpuStatus = null; }

                        // For PERFORMANCE, CPU power below 35 gives PPABOnOnly. Otherwise GPU
                        // usage above 80 gives CurrentSettings and anything else gives PPABOnOnly.
                        // For example, power 40 with GPU at 85 gives CurrentSettings.
                        switch (StorageInfoInstance.Mode)
                        {
                            case PerformanceMode.DEFAULT:
                                currentGpuStatus = GpuStatus.PPABOnOnly;
                                break;
                            case PerformanceMode.PERFORMANCE:
                                if (CurrentContext.CpuPower < 35)
                                {
                                    currentGpuStatus = GpuStatus.PPABOnOnly;
                                }
                                else
                                {
                                    currentGpuStatus = (CurrentContext.GpuUsage > GpuUsageThreshold) ? 
                                        GpuStatus.CurrentSettings : GpuStatus.PPABOnOnly;
                                }
                                break;
                            case PerformanceMode.COOL:
                                currentGpuStatus = GpuStatus.TGPandPPABOff;
                                break;
                            case PerformanceMode.QUIET:
                                currentGpuStatus = GpuStatus.TGPandPPABOff;
                                break;
                        }

                        // Sends a command only when the choice changes or was reset to null, so
                        // the same GPU command is not repeated every pass.
                        if (lastGpuStatus == null || lastGpuStatus != currentGpuStatus)
                        {
                            lastGpuStatus = currentGpuStatus;
                            SetGpuCommand(currentGpuStatus);
                        }
                    }

                    DebugLog(string.Format("Gpu Status: {0}", currentGpuStatus));

                    // When the IR check reports handled, the throttling logic is skipped for this
                    // pass. PL1 is still capped by the gaming check and stored before sleeping.
                    if (CheckIfHandledByIrSensor(ref CurrentContext, ref isIRHandled))
                    {
                        DebugLog("Handled by IR sensor.");
                        // Reads PL1 back because the IR high band may have just lowered it with
                        // TunePL1.
                        lastValuePL1 = _cpuInfoFunctions.GetCpuPL1();

                        // when meeting gaming mode criteria or irSensor have detected, sync PL1 with Storage
                        if (!CheckIsPassGamingModeCriteria(ref CurrentContext, lastValuePL1))
                        {
                            lastValuePL1 = PowerContext.Settings.NvidiaHeroMaxQPL1;
                        }

                        DebugLog(string.Format("AlgoPowerControlDynamic(), save to storage (key: {0},{1}), lastValuePL1 = {2}",
                            RegKeyPL1, StorageInfoInstance.Mode.ToString(), lastValuePL1));
                        SetDataToStorage(StorageInfoInstance.Mode, lastValuePL1);
                        Thread.Sleep(nextSleepMs);
                        continue;
                    }

                    // The temperature ring is fed only on passes not handled by the IR sensor.
                    UpdateCpuTempList(ref CurrentContext);

                    switch (CurrentContext.Status)
                    {
                        case ThrottlingStatus.NoThrottling:
                            ProcessThrottlingNo(ref CurrentContext);

                            // Reset sleep
                            nextSleepMs = PowerContext.Settings.IntervalAlgoShort;

                            break;

                        case ThrottlingStatus.Throttling:
                            ProcessThrottlingYes(ref CurrentContext);

                            // Reset sleep
                            nextSleepMs = PowerContext.Settings.IntervalAlgoShort;

                            break;
                    }


                    // Reads PL1 back so storage reflects whatever the throttling step just tuned.
                    // If the gaming check fails, it has already tuned to NvidiaHeroMaxQPL1, so
                    // that cap is what gets stored.
                    lastValuePL1 = _cpuInfoFunctions.GetCpuPL1();

                    if (!CheckIsPassGamingModeCriteria(ref CurrentContext, lastValuePL1))
                    {
                        lastValuePL1 = PowerContext.Settings.NvidiaHeroMaxQPL1;
                    }

                    DebugLog(string.Format("AlgoPowerControlDynamic(), save to storage (key: {0},{1}), lastValuePL1 = {2}",
                        RegKeyPL1, StorageInfoInstance.Mode.ToString(), lastValuePL1));
                    SetDataToStorage(StorageInfoInstance.Mode, lastValuePL1);
                    // An exception anywhere above skips this sleep, so the next pass starts
                    // immediately after the alive counter update.
                    Thread.Sleep(nextSleepMs);
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log(string.Format("Algorithm process error: {0}", ex), LoggingLevel.Err);
                }

                // alive counter accumulator
                lock (_threadAliveCounterLock)
                {
                    _threadAliveCounter++;
                }
            }
        }

        /// <summary>
        /// Fails, and immediately tunes hardware PL1 down to NvidiaHeroMaxQPL1, when three
        /// conditions hold: GPU usage exceeds NvidiaHeroMaxQGpuUsageThreshold, gaming mode is
        /// latched, and pl1 is above the cap. For example, with cap 35, a pl1 of 40 returns false
        /// after tuning to 35, while 30 returns true and tunes nothing. Because pl1 is passed by
        /// value, callers substitute the cap themselves. An exception also returns false.
        /// </summary>
        protected bool CheckIsPassGamingModeCriteria(ref PowerContext context, decimal pl1)
        {
            try
            {
                if (context.GpuUsage > PowerContext.Settings.NvidiaHeroMaxQGpuUsageThreshold
                     && isGamingMode && pl1 > PowerContext.Settings.NvidiaHeroMaxQPL1)
                {
                    pl1 = PowerContext.Settings.NvidiaHeroMaxQPL1;

                    DebugLog(string.Format("GamingModeCriteria NOT pass! Set PL1 to {0}", pl1));
                    _cpuInfoFunctions.TunePL1(pl1);

                    return false;
                }
                else
                {
                    BgLoggingHelper.Log("CheckIsPassGamingModeCriteria(): pass", LoggingLevel.Dbg);
                    return true;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("{0}", ex), LoggingLevel.Err);
                return false;
            }
        }

        /// <summary>
        /// Reads IrSensorThreshold, which SetSkinTemperature overwrites on each mode change, so the
        /// IR bands follow the selected slider option.
        /// </summary>
        private int GetIRThreshold()
        {
            return PowerContext.Settings.IrSensorThreshold;
        }

        /// <summary>
        /// Fills the context from the CPU functions and GPU helper, and returns false only on
        /// exception, which the loop treats as fatal. A CPU temperature of 0 is counted and not
        /// stored, so CpuTemp keeps its previous value. The count resets on a good reading, so only
        /// consecutive zeros reach XtuErrorReturnMaxCount and call Stop. For example, with a
        /// maximum of 3, three zero reads in a row call Stop.
        /// </summary>
        protected bool GetSystemData(ref PowerContext context)
        {
            try
            {
                context.CpuPL1 = _cpuInfoFunctions.GetCpuPL1();
                context.CpuPower = _cpuInfoFunctions.GetCpuPower();

                decimal cpuTemp = _cpuInfoFunctions.GetCpuTemperature();

                if (cpuTemp == 0)
                {
                    XtuErrorReturnCount++;
                    BgLoggingHelper.Log(string.Format("XTU return 0 {0} times", XtuErrorReturnCount), LoggingLevel.Warn);

                    if (XtuErrorReturnCount >= XtuErrorReturnMaxCount)
                    {
                        Stop();
                    }
                }
                else
                {
                    XtuErrorReturnCount = 0;
                    context.CpuTemp = Convert.ToDouble(cpuTemp);
                }

                // Either a temperature at or above CpuThrottlingCriteriaTemperature or the
                // hardware throttling flag counts as throttling.
                context.IsThrottling = context.CpuTemp >= PowerContext.Settings.CpuThrottlingCriteriaTemperature || _cpuInfoFunctions.GetCpuThrottling();

                context.GpuUsage = Task.Run(async () => await SystemPerformanceHelper.GetPercentage(MirivoHsaConsts.SystemType.GPU)).Result;

                string tempStr = Task.Run(async () => await SystemPerformanceHelper.GetTemperature(MirivoHsaConsts.SystemType.GPU)).Result;

                context.GpuTemp = Convert.ToDouble(tempStr);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("GetSystemData(): " + ex.Message, LoggingLevel.Warn);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Overwrites the oldest of three slots, so CpuTempList.Average covers the last three
        /// non-IR passes. For example, index 2 writes slot 2 and wraps to 0. CpuTempList needs at
        /// least three slots, or the write throws and is only logged.
        /// </summary>
        protected void UpdateCpuTempList(ref PowerContext context)
        {
            try
            {
                context.CpuTempList[_indexCpuTemp] = context.CpuTemp;
                _indexCpuTemp = (_indexCpuTemp + 1) % 3;
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("GetSystemData(): " + ex.Message, LoggingLevel.Warn);
            }
        }

        /// <summary>
        /// With T as the IR threshold, readings from T-5 to T-3 are the low band, T-2 to T-1 the
        /// middle band, and T or more the high band. For example, with T = 45 the bands are 40–42,
        /// 43–44 and 45 and up. The first reading at or above T-5 only captures the temperature
        /// baselines and leaves isIRHandled false. From then on the bands decide.
        /// </summary>
        private bool CheckIfHandledByIrSensor(ref PowerContext context, ref bool isIRHandled)
        {
            try
            {
                if (_irSensorCounter == 0)
                {
                    isIRHandled = false;

                    int tempMediumLow = GetIRThreshold() - 5;
                    int tempMiddle = GetIRThreshold() - 2;
                    int tempMediumHigh = GetIRThreshold();
                    DebugLog(string.Format("CheckIfHandledByIrSensor() triggers, IrSensorThreshold = {0}", tempMediumHigh));

                    int tempIr = GetIRSensorValue();
                    DebugLog(string.Format("IR sensor temperature = {0}", tempIr));

                    DebugLog(string.Format("tempIr = {0}, _tempCpuForIR = {1}, _tempGpuForIR = {2}, ", tempIr, _tempCpuForIR, _tempGpuForIR)
                        + string.Format("current CpuTemp = {0}, current GpuTemp = {1}", context.CpuTemp, context.GpuTemp));

                    if (tempIr >= tempMediumLow) // trigger IR
                    {
                        if (_tempCpuForIR == 0 || _tempGpuForIR == 0)
                        {
                            _tempCpuForIR = context.CpuTemp;
                            _tempGpuForIR = context.GpuTemp;
                            DebugLog(string.Format("update CPU/GPU temperature, _tempCpuForIR = {0}, _tempGpuForIR = {1}", _tempCpuForIR, _tempGpuForIR));
                        }
                        else if (tempIr <= tempMediumLow + 2) // tempMediumLow <= temp <= tempMediumLow + 2
                        {
                            DebugLog("--- In low level");

                            // While both temperatures are still at or above their baselines, the
                            // baselines follow them upward and the pass counts as handled.
                            if (context.CpuTemp >= _tempCpuForIR && context.GpuTemp >= _tempGpuForIR)
                            {
                                _tempCpuForIR = context.CpuTemp;
                                _tempGpuForIR = context.GpuTemp;
                                DebugLog(string.Format("update CPU/GPU temperature, _tempCpuForIR = {0}, _tempGpuForIR = {1}", _tempCpuForIR, _tempGpuForIR));

                                isIRHandled = true;
                                isIRHeavy = false;
                            }
                            else
                            {
                                // Temperatures fell below the baseline: the flag stays true, which
                                // suppresses the loop's GPU mode choice until the next check.
                                // Returning false still lets this pass run the throttling logic.
                                isIRHandled = true;
                                isIRHeavy = false;
                                _irSensorCounter = (_irSensorCounter + 1) % 60;
                                return false;
                            }
                        }
                        else if (tempIr >= tempMiddle
                            && tempIr <= tempMiddle + 1)    // tempMiddle <= temp <= tempMiddle + 1
                        {
                            DebugLog("--- In middle level");
                            isIRHandled = true;
                            isIRHeavy = false;
                        }
                        else if (tempIr >= tempMediumHigh) // tempMediumHigh <= temp
                        {
                            DebugLog("--- In high level");
                            // The default high-band action lowers PL1 by 5, floored at
                            // NbPL1LowerBound. For example, PL1 40 gives 35, and PL1 28 with a
                            // floor of 25 gives 25.
                            decimal cpuValue = context.CpuPL1 - 5;
                            int lowerBoundPL1 = (int)PowerContext.Settings.NbPL1LowerBound;

                            // In QUIET, or in COOL with PL1 at most 50, the first high-band hit
                            // locks the GPU instead of lowering PL1. Once the GPU is locked, later
                            // high-band hits fall through to the PL1 decrease.
                            if (StorageInfoInstance.Mode == PerformanceMode.QUIET && currentGpuStatus != GpuStatus.GpuLock)
                            {
                                currentGpuStatus = GpuStatus.GpuLock;
                                SetGpuCommand(currentGpuStatus);

                                isIRHandled = true;
                                isIRHeavy = true;
                                _irSensorCounter = (_irSensorCounter + 1) % 30;
                                return isIRHandled;
                            }
                            else if (StorageInfoInstance.Mode == PerformanceMode.COOL
                                && currentGpuStatus != GpuStatus.GpuLock
                                && context.CpuPL1 <= 50
                                )
                            {
                                currentGpuStatus = GpuStatus.GpuLock;
                                SetGpuCommand(currentGpuStatus);

                                isIRHandled = true;
                                isIRHeavy = true;
                                _irSensorCounter = (_irSensorCounter + 1) % 30;
                                return isIRHandled;
                            }

                            if (cpuValue <= lowerBoundPL1)
                            {
                                cpuValue = lowerBoundPL1;
                            }

                            // The GPU command is left alone when it is Default or GpuLock. Any
                            // other state is turned to TGPandPPABOff.
                            if (currentGpuStatus != GpuStatus.Default && currentGpuStatus != GpuStatus.GpuLock)
                            {
                                currentGpuStatus = GpuStatus.TGPandPPABOff;
                                SetGpuCommand(currentGpuStatus);
                            }

                            _cpuInfoFunctions.TunePL1(cpuValue);

                            isIRHandled = true;
                            isIRHeavy = true;
                        }
                    }
                    else
                    {
                        _tempCpuForIR = _tempGpuForIR = 0;

                        // CheckIfGpuD1State is false only for GpuLock, so TGPandPPABOff is sent
                        // only to release a lock. currentGpuStatus itself is left for the loop to
                        // reassign.
                        if (!CheckIfGpuD1State(currentGpuStatus))
                        {
                            SetGpuCommand(GpuStatus.TGPandPPABOff);
                        }

                        isIRHandled = false;
                        isIRHeavy = false;
                    }
                }

                // The counter leaves 0 here, so the next 29 (heavy) or 59 calls return the cached
                // flag without reading the sensor.
                if (isIRHeavy)
                {
                    _irSensorCounter = (_irSensorCounter + 1) % 30;   // half the nextSleepMs
                }
                else
                {
                    _irSensorCounter = (_irSensorCounter + 1) % 60;
                }
                return isIRHandled;
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("GetSystemData(): " + ex.Message, LoggingLevel.Warn);
                // The counter is not advanced, so the next call reads the sensor again.
                isIRHandled = false;
                isIRHeavy = false;
                return isIRHandled;
            }
        }

        /// <summary>
        /// Returns false only for GpuLock. Every other value, including any not listed, gives true.
        /// </summary>
        private bool CheckIfGpuD1State(GpuStatus gpuStatus)
        {
            try
            {
                switch (gpuStatus)
                {
                    case GpuStatus.GpuLock:
                        return false;
                    case GpuStatus.CurrentSettings:
                    case GpuStatus.Default:
                    case GpuStatus.PPABOnOnly:
                    default:
                        return true;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("CheckIfGpuD1State(): " + ex.Message, LoggingLevel.Warn);
                return true;
            }
        }

        /// <summary>
        /// Writes PL1 into the given mode's slot and then publishes the whole storage object under
        /// _storageCritialSection. The value must be a boxed decimal, because unboxing another
        /// boxed type such as int throws InvalidCastException, which is caught and logged. An
        /// unlisted mode writes nothing but still publishes.
        /// </summary>
        public override void SetDataToStorage(PerformanceMode mode, object value)
        {
            try
            {
                switch (mode)
                {
                    case PerformanceMode.DEFAULT:
                        StorageInfoInstance.Default.PL1 = (decimal)value;
                        break;
                    case PerformanceMode.PERFORMANCE:
                        StorageInfoInstance.Performance.PL1 = (decimal)value;
                        break;
                    case PerformanceMode.COOL:
                        StorageInfoInstance.Cool.PL1 = (decimal)value;
                        break;
                    case PerformanceMode.QUIET:
                        StorageInfoInstance.Quiet.PL1 = (decimal)value;
                        break;
                }

                lock (_storageCritialSection)
                {
                    PerformanceControlStorageDataHelper.StorageInfo = StorageInfoInstance;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("SetDataToStorage() Error: {0}", ex), LoggingLevel.Warn);
                return;
            }
        }

        /// <summary>
        /// Returns the stored PL1 as a boxed decimal, falling back to the Default slot for an
        /// unlisted mode. On exception it returns a boxed int 45, which callers' Convert.ToDecimal
        /// handles.
        /// </summary>
        public override object ReadPl1FromStorageInstance(PerformanceMode mode)
        {
            try
            {
                lock (_storageCritialSection)
                {
                    switch (mode)
                    {
                        case PerformanceMode.DEFAULT:
                            return StorageInfoInstance.Default.PL1;
                        case PerformanceMode.PERFORMANCE:
                            return StorageInfoInstance.Performance.PL1;
                        case PerformanceMode.COOL:
                            return StorageInfoInstance.Cool.PL1;
                        case PerformanceMode.QUIET:
                            return StorageInfoInstance.Quiet.PL1;
                    }

                    return StorageInfoInstance.Default.PL1;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("PowerControlBase.ReadDataFromStorage: {0}", ex), LoggingLevel.Err);

                return 45;
            }
        }

        /// <summary>
        /// Seeds PL1DefaultValue from PL1DefaultValueI5. A positive stored PL1 for the current mode
        /// replaces it when isDynamicPl1 is set, and the result is then tuned to hardware.
        /// </summary>
        public override void SetPL1DefaultValue(bool isDynamicPl1 = true) //Sync PL1 default
        {
            try
            {
                BgLoggingHelper.Log(string.Format("Enter SetPL1DefaultValue(), isPerformanceMode = {0}", isDynamicPl1), LoggingLevel.Dbg);

                PL1DefaultValue = PowerContext.Settings.PL1DefaultValueI5;

                if (isDynamicPl1)
                {
                    decimal lastValuePL1 = Convert.ToDecimal(ReadPl1FromStorageInstance(StorageInfoInstance.Mode));
                    DebugLog(string.Format("Storage {0} PL1 = {1}", StorageInfoInstance.Mode, lastValuePL1));

                    if (lastValuePL1 > 0)
                    {
                        PL1DefaultValue = lastValuePL1;
                    }
                }

                _cpuInfoFunctions.TunePL1(PL1DefaultValue.Value);

                DebugLog(string.Format("SetPL1DefaultValue(), save to storage (key: {0},{1}), PL1DefaultValue = {2}",
                    RegKeyPL1, StorageInfoInstance.Mode.ToString(), PL1DefaultValue.Value));
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("PowerControlBase.ReadDataFromStorage: {0}", ex), LoggingLevel.Err);
            }
        }

        /// <summary>
        /// Deserializes and merges new settings through CloneWithoutPL1, so stored PL1 values
        /// survive a mode change. This part sits outside the try, so malformed JSON throws to the
        /// caller.
        /// </summary>
        public override void SetPerformanceMode(string parameters = null)
        {
            if (parameters != null)
            {
                var decodedInfo = JsonConvert.DeserializeObject<PerformanceControlStorageDataHelper.Information>(parameters);
                StorageInfoInstance.CloneWithoutPL1(decodedInfo);

                lock (_storageCritialSection)
                {
                    PerformanceControlStorageDataHelper.StorageInfo = StorageInfoInstance;
                }
            }

            try
            {
                PerformanceMode mode = StorageInfoInstance.Mode;

                BgLoggingHelper.Log(string.Format("Change to {0} mode", mode), LoggingLevel.Info);

                // Switching settings first means the SliderOptionMap and IrSensorThreshold used
                // below belong to the new mode.
                PowerContext.SwitchSetting(mode);

                var dict = new Dictionary<PerformanceMode, PerformanceControlStorageDataHelper.Parameter>()
                {
                    { PerformanceMode.DEFAULT, StorageInfoInstance.Default },
                    { PerformanceMode.PERFORMANCE, StorageInfoInstance.Performance },
                    { PerformanceMode.COOL, StorageInfoInstance.Cool },
                    { PerformanceMode.QUIET, StorageInfoInstance.Quiet }
                };

                // Auto uses the last slider option. Otherwise SliderValue indexes the map, and an
                // out-of-range index throws after nothing or only the fan mode has been set.
                if (dict[mode].IsAuto)
                {
                    SetFanMode(PowerContext.Settings.SliderOptionMap.Last().FanMode);
                    SetSkinTemperature(PowerContext.Settings.SliderOptionMap.Last().ChassisTemperature);
                }
                else
                {
                    SetFanMode(PowerContext.Settings.SliderOptionMap[dict[mode].SliderValue].FanMode);
                    SetSkinTemperature(PowerContext.Settings.SliderOptionMap[dict[mode].SliderValue].ChassisTemperature);
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("SetPerformanceControlMode error: {0}", ex), LoggingLevel.Err);
                return;
            }
        }

        public override PerformanceMode GetPerformaceModeFromSInstance()
        {
            return StorageInfoInstance.Mode;
        }

        /// <summary>
        /// Moves all three IR bands. For example, 48 gives a low band of 43–45, a middle band of
        /// 46–47 and a high band of 48 and up.
        /// </summary>
        public override void SetSkinTemperature(int value)
        {
            DebugLog(string.Format("SetSkinTemperature->{0}", value));
            PowerContext.Settings.IrSensorThreshold = value;
        }

        public override void SetFanMode(int value)
        {
            DebugLog(string.Format("SetFanMode->{0}", value));
            // The byte cast keeps only the low eight bits of value in the default unchecked
            // context.
            SetSingleFanMode(255, (byte)value);
        }

        /// <summary>
        /// Sends a two-byte payload, fan id then mode, through a BIOS WMI set call, and blocks
        /// until it finishes. Failures are logged only.
        /// </summary>
        private void SetSingleFanMode(byte fanId, byte fanMode)
        {
            WmiFunctions wmiHelper;
            byte[] inputData =
            {
                fanId,
                fanMode
            };

            try
            {
                wmiHelper = new WmiFunctions();
                Task.Run(async () => await wmiHelper.BiosWmiCmd_Set(0x20008, 0x1A, inputData)).Wait();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("SetSingleFanMode error: {0}", ex), LoggingLevel.Err);
            }
        }

        public override void ResetParameters()
        {
        }
    }
}
