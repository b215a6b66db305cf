/*
 * Runs a background power-control loop that adjusts CPU PL1, GPU profile bytes, fan mode and IR
 * thresholds from CPU, GPU and IR sensor readings. MonitorThread reads the fan count, restores the
 * default PL1 and applies the stored performance mode through SetPerformanceMode, then hands
 * control to AlgoPowerControlDynamic, which loops while IsRunning. Each pass reads system data,
 * re-applies a stored PL1 that differs from the live one, sends a GPU command per mode, runs
 * IrAdjustAlgorithm, reads data again and lets the throttling handlers act before saving PL1 for
 * the current mode. SetIrParameters writes the thresholds that IrAdjustAlgorithm reads from the
 * shared PowerContext.Settings.
 */
using System;
using System.Collections.Generic;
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
    /// Cail 3 modification version
    /// </summary>
    public class AdaptivePowerControlV2 : AdaptivePowerControl
    {
        #region --Fields/Properties--

        /// <summary>
        /// Upper clamp for the GPU temperature byte written by the IR GPS tuning step, and the
        /// value restored when IR handling exits.
        /// </summary>
        private const byte GpsMaxTemperature = 87;
        /// <summary>
        /// Lower clamp for that temperature byte; the IR overheat case writes it, and an overheat
        /// pass steps TGP up only when the current byte already equals it.
        /// </summary>
        private const byte GpsMinTemperature = 75;

        /// <summary>
        /// 3x monitor thread period (10x * 3)
        /// </summary>
        protected const int IrSensorPeriod = 30;

        /// <summary>
        /// IR reading from the previous sampled pass; IrAdjustAlgorithm subtracts it from the new
        /// reading to get irGap, so the first sample's gap is the whole reading.
        /// </summary>
        private int lastIrSensorValue = 0;

        /// <summary>
        /// IR sensor value from WMI
        /// </summary>
        protected int irTemperature = 0;

        #endregion

        #region --Methods--
        /// <summary>
        /// Monitor CPU utilization, and dynamic change PPT value
        /// </summary>
        /// <param name="data"></param>
        public override void MonitorThread(object data)
        {
            // Exceptions from setup, or from the loop method outside its own per-pass try, are
            // logged here and end the thread.
            try
            {
                BgLoggingHelper.Log("Enter MonitorThread()");
                // A failed SanityCheck only delays start by one short interval; setup and the loop
                // still run afterwards.
                if (!_cpuInfoFunctions.SanityCheck())
                {
                    Thread.Sleep(PowerContext.Settings.IntervalAlgoShort);
                }
                //because testing laptop stopping sleep before bios setting ppt value, has override the bios default, 
                //it is a non-working memory in the BIOS level.
                //It may defect the bug in the product.
                GetNumOfFan();
                //second boot set flag is BIOS PL1
                SetPL1DefaultValue();

                // Null parameters make SetPerformanceMode skip deserializing and re-apply the mode
                // already held in StorageInfoInstance: TGP reset, fan mode and IR thresholds.
                SetPerformanceMode(null);

                BgLoggingHelper.Log("Finish setting initial PL1");

                BgLoggingHelper.Log("\nStart Dynamic Algo...");
                // Returns only when IsRunning turns false or a system data read fails.
                AlgoPowerControlDynamic();
            }
            catch (System.Exception e)
            {
                BgLoggingHelper.Log($"{e}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// One pass per threadPeriod; every assignment to threadPeriod uses IntervalAlgoShort, so
        /// the period stays the same. gpuStatusPrev is local, so the first pass always sends a GPU
        /// command. After each pass, including one that threw, _threadAliveCounter is raised under
        /// its lock as a liveness count.
        /// </summary>
        private void AlgoPowerControlDynamic()
        {
            // One context is reused across passes; GetSystemData refills it by ref, and the
            // throttling handlers and IrAdjustAlgorithm receive it by ref.
            PowerContext context = new PowerContext();
            int threadPeriod = PowerContext.Settings.IntervalAlgoShort;

            decimal lastValuePL1;

            GpuStatus? gpuStatusPrev = null;
            var sSid = GetDeviceFeatureHelper.Ssid;
            // The platform is resolved from the SSID once, before the loop starts.
            _platform = GetPlatformHelper.SsidToPlatform(sSid);
            BgLoggingHelper.Log($"Running Algorithm_V2, isNvdiaGraphic: {IsNvidiaGraphic}", LoggingLevel.Info);
            while (IsRunning)
            {
                // Each pass first waits on this handle, so the loop does not proceed while it is
                // unsignalled.
                _switchSettingCritialSection.WaitOne();
                try
                {
                    // Wraps at ThrottlingRecorderLength, e.g. with a length of 10 it runs 0 to 9
                    // and back to 0.
                    _increaseCounter = (_increaseCounter + 1) % PowerContext.Settings.ThrottlingRecorderLength;

                    //=== Data Preset ===
                    if (!GetSystemData(ref context))
                    {
                        // A failed read breaks out of the whole loop, ending the thread rather
                        // than just this pass.
                        break;
                    }
                    DebugLog($"AlgoPowerControlDynamic(), CpuPL1 = {context.CpuPL1}, CpuPower = {context.CpuPower}, " +
                        $"IsThrottling = {context.IsThrottling}, GpuUsage = {context.GpuUsage}, CpuTemp = {context.CpuTemp}, GpuTemp = {context.GpuTemp}");
                    DebugLog("AlgoPowerControlDynamic(), ThrottlingStatus = " + context.Status);
                    DebugLog($"isIrHandled : {isIRHandled}");

                    // Stored PL1 for the current mode; zero means nothing is stored and skips the
                    // check below.
                    lastValuePL1 = Convert.ToDecimal(ReadPl1FromStorageInstance(StorageInfoInstance.Mode));

                    // When live and stored PL1 differ, the stored value wins, e.g. stored 45 and
                    // live 35 lead to TunePL1(45).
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
                        // While IR handling is active this block is skipped, so IrAdjustAlgorithm
                        // alone drives the GPU profile.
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
                                // Performance mode keeps PPAB on below 35 CpuPower; above that it
                                // stays on only while GpuUsage exceeds GpuUsageThreshold, e.g.
                                // CpuPower 40 with usage under the threshold gives Idle.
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
                            // Any other mode leaves currentGpuStatus at its previous value.
                            default:
                                break;
                        }
                        // A command is sent only on the first pass or when the status changes, so
                        // a steady mode does not resend it each pass.
                        if (gpuStatusPrev == null || (currentGpuStatus != gpuStatusPrev))
                        {
                            gpuStatusPrev = currentGpuStatus;
                            SetGpuCommand(currentGpuStatus);
                        }
                    }
                    // Runs on every pass, even when isIRHandled is false, because it is what sets
                    // and clears that flag.
                    IrAdjustAlgorithm(ref context, ref isIRHandled);

                    //=== Get system info ===
                    if (!GetSystemData(ref context))
                    {
                        // Read again so the throttling step sees values after the IR step's PL1
                        // and GPU changes.
                        break;
                    }
                    UpdateCpuTempList(ref context);

                    //=== Mode Code ===
                    switch (context.Status)
                    {
                        case ThrottlingStatus.NoThrottling:

                            // While IR handling is active the no-throttling step is skipped and
                            // PL1 is left to IrAdjustAlgorithm; throttling is still handled.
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

                    // The live PL1 after all tuning is saved, unless the gaming-mode check fails,
                    // in which case NvidiaHeroMaxQPL1 is saved instead.
                    lastValuePL1 = _cpuInfoFunctions.GetCpuPL1();

                    if (!CheckIsPassGamingModeCriteria(ref context, lastValuePL1))
                    {
                        //set PL1 to default PL1 (heroMax)
                        lastValuePL1 = PowerContext.Settings.NvidiaHeroMaxQPL1;
                    }

                    //---
                    DebugLog($"AlgoPowerControlDynamic(), save to storage (key: {PowerControlBase.RegKeyPL1},{StorageInfoInstance.Mode.ToString()}), lastValuePL1 = {lastValuePL1}");

                    // This saved value is what the next pass compares against the live PL1.
                    SetDataToStorage(StorageInfoInstance.Mode, lastValuePL1);
                    

                    // The sleep is inside the try, so a pass that throws skips it and the next
                    // pass starts right away.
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


        /// <summary>
        ///  IR tuning params
        /// </summary>
        /// <param name="context"></param>
        /// <param name="isIRHandled"></param>
        protected void IrAdjustAlgorithm(ref PowerContext context, ref bool isIRHandled)
        {
            // IR logic runs only when _irSensorCounter is 0, so once every IrSensorPeriod (30)
            // calls; other calls just advance the counter. Any exception clears isIRHandled,
            // handing control back to the normal mode code.
            try
            {
                if (_irSensorCounter == 0)
                {
                    irTemperature = GetIRSensorValue();

                    // Change since the last sample, e.g. 48 after 45 gives +3; a positive gap
                    // means heating.
                    int irGap = irTemperature - lastIrSensorValue;
                    lastIrSensorValue = irTemperature;

                    // Either threshold starts IR handling; only the exit case below clears the
                    // flag, so it stays set between the entry and release thresholds.
                    if (irTemperature >= PowerContext.Settings.IrGpsThreshold || irTemperature >= PowerContext.Settings.IrPl1Threshold)
                    {
                        isIRHandled = true;
                    }

                    // Profile bytes are read in the order PPAB, DB, TGP, temperature, so the array
                    // must hold at least four.
                    byte[] curProfile = GetGpuStatus();
                    byte curPPAB = curProfile[0];
                    byte curDB = curProfile[1];
                    byte curTGP = curProfile[2];
                    byte curTemp = curProfile[3];

                    DebugLog($"IrThreshold: {PowerContext.Settings.IrOverheatThreshold}, IrGpsThreshold: {PowerContext.Settings.IrGpsThreshold}, IrCpuThreshold: {PowerContext.Settings.IrPl1Threshold}, IrRelease: {PowerContext.Settings.IrReleaseThreshold}");
                    DebugLog($"CurrentGpu: [{curPPAB}, {curDB}, {curTGP}, {curTemp}]");
                    // PL1 changes accumulate in lPL1 and are applied once, after clamping.
                    decimal lPL1 = context.CpuPL1;

                    if (irTemperature >= PowerContext.Settings.IrOverheatThreshold)
                    {
                        DebugLog("=====IR overheat case:=====");
                        // Overheat outside Default and Performance with the temperature byte
                        // already at the minimum steps TGP up within 2 to 4, so TGP 1 to 3 becomes
                        // 2 to 4 and 4 is left as is; otherwise the temperature byte is forced to
                        // the minimum with TGP kept. PPAB and DB are written as 0 either way.
                        if (curTemp == GpsMinTemperature && StorageInfoInstance.Mode != PerformanceMode.Default && StorageInfoInstance.Mode != PerformanceMode.Performance)
                        {
                            var lCurTGP = curTGP + 1;
                            if (lCurTGP > 1 && lCurTGP <= 4)
                            {
                                SetGpuStatus(0, 0, lCurTGP, GpsMinTemperature);
                                curTGP = Convert.ToByte(lCurTGP);
                            }
                        }
                        else
                        {
                            SetGpuStatus(0, 0, curTGP, GpsMinTemperature);
                        }

                        // Overheat always cuts 5 from PL1, e.g. 45 becomes 40 before clamping; the
                        // tuning steps below exclude the overheat range, so this is its only PL1
                        // change.
                        lPL1 -= 5;
                    }
                    else
                    {
                        // Below overheat TGP steps down only while the result stays in 2 to 4, so
                        // 3 to 5 drop by one and 2 stays; TGP returns to 1 only in the exit case.
                        int lCurTGP = curTGP - 1;
                        if (lCurTGP > 1 && lCurTGP <= 4)
                        {
                            SetGpuStatus(0, 0, lCurTGP, GpsMinTemperature);
                            curTGP = Convert.ToByte(lCurTGP);
                        }
                    }

                    //=====Tune GPS=====
                    if (irTemperature >= PowerContext.Settings.IrGpsThreshold && irTemperature < PowerContext.Settings.IrOverheatThreshold)
                    {
                        DebugLog($"=====IR tune GPS case: irGap {irGap}=====");

                        int lCurTemp;
                        // The target stays put with no gap; when heating it becomes GPU
                        // temperature minus the gap if GpuTemp is above 75, else the minimum; when
                        // cooling it rises by the gap, e.g. curTemp 80 and irGap -2 give 82.
                        if (irGap == 0)
                        {
                            lCurTemp = curTemp;
                        }
                        else if(irGap > 0)
                        {
                            if(context.GpuTemp > 75.0f)
                            {
                                lCurTemp = Convert.ToInt32(context.GpuTemp) - irGap;
                            }
                            else
                            {
                                lCurTemp = GpsMinTemperature;
                            }
                        }
                        else
                        {
                            lCurTemp = curTemp - irGap;
                        }
                        // Written only when TGP is 1 and the target changed, clamped to 75..87,
                        // e.g. GpuTemp 90 with irGap 1 gives 89, clamped to 87.
                        if (/*TGP is 1*/curTGP == 1 && lCurTemp != curTemp)
                        {
                            lCurTemp = lCurTemp < GpsMaxTemperature ? lCurTemp : GpsMaxTemperature;
                            lCurTemp = lCurTemp > GpsMinTemperature ? lCurTemp : GpsMinTemperature;

                            SetGpuStatus(0, 0, 1, lCurTemp);
                        }
                    }


                    //=====Tune PL1=====
                    if (irGap > 0 && irTemperature >= PowerContext.Settings.IrPl1Threshold && irTemperature < PowerContext.Settings.IrOverheatThreshold)
                    {
                        DebugLog($"=====PL1 decrease case: irGap {irGap}=====");
                        // Heating in the PL1 band cuts 5 per unit of gap, capped at 15: a gap of 2
                        // cuts 10, a gap of 5 cuts 15.
                        int lPLStep = irGap > 3 ? 15 : (irGap * 5);
                        lPL1 = lPL1 - lPLStep;
                    }
                    else if (irGap <= 0 && irTemperature > PowerContext.Settings.IrReleaseThreshold && irTemperature < PowerContext.Settings.IrOverheatThreshold)
                    {
                        DebugLog($"=====PL1 increase case: irGap {irGap}=====");
                        // Steady or cooling above release raises PL1 by 1 plus twice the drop: gap
                        // 0 gives +1, gap -3 gives +7.
                        lPL1 = context.CpuPL1 + 1 - irGap * 2;
                    }

                    // Clamp to NbPL1LowerBound..NbPL1UpperBound; TunePL1 runs only if the result
                    // differs from the current PL1.
                    lPL1 = lPL1 < PowerContext.Settings.NbPL1UpperBound ? lPL1 : PowerContext.Settings.NbPL1UpperBound;
                    lPL1 = lPL1 > PowerContext.Settings.NbPL1LowerBound ? lPL1 : PowerContext.Settings.NbPL1LowerBound;
                    if (lPL1 != context.CpuPL1)
                    {
                        _cpuInfoFunctions.TunePL1(lPL1);
                    }


                    //=====Back to normal mode=====(it must put to last in IR check)
                    if (irTemperature <= PowerContext.Settings.IrReleaseThreshold)
                    {
                        DebugLog($"=====IR exit case:=====");
                        // Exit restores TGP 1 and the maximum temperature, keeping the PPAB and DB
                        // bytes read at the start of this pass, and writes only when either
                        // differs.
                        if (curTGP != 1 || curTemp != GpsMaxTemperature)
                        {
                            SetGpuStatus(curPPAB, curDB, 1, GpsMaxTemperature);
                        }
                        isIRHandled = false;
                    }
                }
                // Advances on every call, wrapping from 29 back to 0.
                _irSensorCounter = (_irSensorCounter + 1) % IrSensorPeriod;
            }
            catch(Exception e)
            {
                BgLoggingHelper.Log("IrAdjustAlgorithm(): " + e.Message, LoggingLevel.Warn);
                isIRHandled = false;
            }
        }

        /// <summary>
        /// Optional JSON updates the stored settings except PL1 and publishes them under
        /// _storageCritialSection; then the per-mode TGP, fan and IR settings are applied.
        /// Deserialization runs outside the try, so bad JSON throws to the caller, while later
        /// failures, such as a mode missing from mapPowerMode, are only logged.
        /// </summary>
        public override void SetPerformanceMode(string parameters = null)
        {
            if (parameters != null)
            {
                var info = JsonConvert.DeserializeObject<PerformanceControlStorageDataHelper.Information>(parameters);
                StorageInfoInstance.CloneWithoutPL1(info);

                lock (_storageCritialSection)
                {
                    PerformanceControlStorageDataHelper.StorageInfo = StorageInfoInstance;
                }
            }

            try
            {

                var gpuMode = StorageInfoInstance.Mode;
                BgLoggingHelper.Log($"Change to {gpuMode} mode", LoggingLevel.Info);

                PowerContext.SwitchSetting(gpuMode);

                var mapPowerMode = new Dictionary<PerformanceMode, PerformanceControlStorageDataHelper.Parameter>()
                {
                    {PerformanceMode.Default, StorageInfoInstance.Default},
                    {PerformanceMode.Performance, StorageInfoInstance.Performance},
                    {PerformanceMode.Cool, StorageInfoInstance.Cool},
                    {PerformanceMode.Quiet, StorageInfoInstance.Quiet},
                };

                //Note: This part reset the value after Nvidia control center be installed
                if (gpuMode == PerformanceMode.Default || gpuMode == PerformanceMode.Performance)
                {
                    // Default and Performance force the TGP byte to 1 and keep the other three
                    // bytes.
                    byte[] curProfile = GetGpuStatus();
                    byte curTGP = curProfile[2];

                    if (curTGP != 1)
                    {
                        SetGpuStatus(curProfile[0], curProfile[1], 1, curProfile[3]);
                    }
                }

                // Auto uses the last SliderOptionMap entry, and Last() throws on an empty map;
                // otherwise SliderValue indexes the map, and an out-of-range value throws and is
                // logged.
                if (mapPowerMode[gpuMode].IsAuto)
                {
                    SetFanMode(PowerContext.Settings.SliderOptionMap.Last().FanMode); //set fan mode to Cool mode
                    SetIrParameters(
                        PowerContext.Settings.SliderOptionMap.Last().IrOverheatThreshold,
                        PowerContext.Settings.SliderOptionMap.Last().IrGpsThreshold,
                        PowerContext.Settings.SliderOptionMap.Last().IrPl1Threshold,
                        PowerContext.Settings.SliderOptionMap.Last().IrReleaseThreshold
                    );

                }
                else
                {
                    SetFanMode(PowerContext.Settings.SliderOptionMap[mapPowerMode[gpuMode].SliderValue].FanMode);
                    SetIrParameters(
                        PowerContext.Settings.SliderOptionMap[mapPowerMode[gpuMode].SliderValue].IrOverheatThreshold,
                        PowerContext.Settings.SliderOptionMap[mapPowerMode[gpuMode].SliderValue].IrGpsThreshold,
                        PowerContext.Settings.SliderOptionMap[mapPowerMode[gpuMode].SliderValue].IrPl1Threshold,
                        PowerContext.Settings.SliderOptionMap[mapPowerMode[gpuMode].SliderValue].IrReleaseThreshold
                    );

                }
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"SetPerformanceControlMode error: {e}", LoggingLevel.Error);
            }
        }

        //First to Fourth scenario
        protected void SetIrParameters(int irOverheatThreshold, int irGpsThreshold, int irPl1Threshold, int irReleaseThreshold)
        {
            // New thresholds take effect at the next sampled pass of IrAdjustAlgorithm, which
            // reads these settings each time.
            DebugLog($"SetIrParameters-> irOverheatThreshold: {irOverheatThreshold}, irGpsThreshold: {irGpsThreshold}, irPl1Threshold: {irPl1Threshold}, irReleaseThreshold: {irReleaseThreshold}");
            PowerContext.Settings.IrOverheatThreshold = irOverheatThreshold;
            PowerContext.Settings.IrGpsThreshold = irGpsThreshold;
            PowerContext.Settings.IrPl1Threshold = irPl1Threshold;
            PowerContext.Settings.IrReleaseThreshold = irReleaseThreshold;
        }

        #endregion
    }
}
