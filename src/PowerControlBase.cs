/*
 * Drives CPU power limits through XTU tuning calls and reads or sets fan, GPU and sensor state
 * through BIOS WMI commands, for a background performance-control component. Start first tries XTU
 * initialisation and picks a CPU info backend by platform. Unless that backend is the dummy, it
 * then launches a subclass-supplied monitor thread and a repeating heartbeat timer that asks for
 * the fan count and re-applies the current PL1. Each async XTU or WMI call runs on the thread pool
 * and is then blocked on, so every public method is synchronous for its caller. In the XTU tune
 * and read methods, RPC-level HsaClientException codes close both RPC connections, publish
 * XtuServiceBreakDown and re-run initialisation after a pause. Suspend stops the timer and resets
 * a static ManualResetEvent shared by all instances; Resume sets it again and re-applies PL1 and
 * the performance mode.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using MIRIVO.Bg.PerformanceControl.Model.CpuInfo;
using MIRIVO.Bg.PerformanceControl.Model.Enum;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using AppData = MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.Device;
using Device = MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.CommonLib.SysInfoHsaClient.Wmi;
using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.SDKs.AppIntelXTUSDK;
using Ixvevo.Bridge.Client.SDKs.WindowsNTSDK;
using MIRIVO.Cross.Logging;
using Newtonsoft.Json;

using MIRIVO.Cross.PerformanceControl;
using MIRIVO.Bg.PerformanceControl.Model.Struct;
using System.Threading.Tasks;

namespace MIRIVO.Bg.PerformanceControl.Model
{
    /// <summary>
    /// Subclasses supply the monitor loop, PL1 defaults, storage access and mode switching; this
    /// base owns XTU setup, the BIOS WMI calls and the start, stop, suspend and resume sequence.
    /// </summary>
    public abstract class PowerControlBase
    {
        /// <summary>
        /// Taken from the helper's static StorageInfo when the instance is constructed.
        /// </summary>
        protected AppData.PerformanceControlStorageDataHelper.Information StorageInfoInstance = AppData.PerformanceControlStorageDataHelper.StorageInfo;
        private readonly IWmiFunctionsInterface _wmi = new WmiFunctions();
        /// <summary>
        /// Holds the enum member name of XTUTuningID.PL1, produced by ToString.
        /// </summary>
        public static readonly string RegKeyPL1 = XTUTuningID.PL1.ToString();
        public static readonly string RegKeyPerformancePL1 = "PerformancePL1";

        /// <summary>
        /// Compared against lower-cased GPU model strings, so it must itself stay lower case.
        /// </summary>
        public const string MaxQStr = "max-q";
        /// <summary>
        /// IntelXtuInit compares the InitializeAsync result to this; any other value leaves
        /// IsIntelXtuInit false.
        /// </summary>
        public const int IntelXTUInitSucess = 1;
        public const int XtuErrorReturn = 0;
        protected const int XtuErrorReturnMaxCount = 20;

        /// <summary>
        /// GetNumOfFan reads this under _threadAliveCounterLock and skips its BIOS query while it
        /// is 0; it sets it to 0 after a non-empty reply.
        /// </summary>
        protected uint _threadAliveCounter = 1; //1:initial value, 0: set by EC event, BIOS SW_SMI event
        /// <summary>
        /// Static and created signalled, so it is shared by every instance; Suspend resets it and
        /// Resume sets it.
        /// </summary>
        protected static readonly ManualResetEvent _switchSettingCritialSection = new ManualResetEvent(true);
        protected static readonly object _storageCritialSection = new object();
        protected static readonly object _threadAliveCounterLock = new object();

        protected Device.Platform _platform;

        private System.Timers.Timer _timerHeartbeat;
        private Thread _perfCtrlThread;

        /// <summary>
        /// Null means the GPU model list has not been scanned yet; after the first read of
        /// IsGraphicsCardMaxQ it holds the cached answer.
        /// </summary>
        private bool? _isGraphicsCardMaxQ = null;
        /// <summary>
        /// Stays null until the IsNvidiaGraphic setter runs.
        /// </summary>
        private bool? _isNvidiaGraphics = null;

        private CrossModulesObserver _observer;
        private int XtuInitCount;
        protected int XtuErrorReturnCount;

        public bool IsIntelXtuInit { get; private set; }

        #region Cpu Info
        public bool IsRunning { get; private set; }

        /// <summary>
        /// The scan runs once; later reads return the cached flag without looking at the hardware
        /// list again.
        /// </summary>
        public bool IsGraphicsCardMaxQ
        {
            get
            {
                try
                {
                    if (!_isGraphicsCardMaxQ.HasValue)
                    {
                        // Seeded with false before the loop, so an empty model list caches false,
                        // and so does an exception thrown while the list is enumerated.
                        _isGraphicsCardMaxQ = false;
                        foreach (var model in HardwareInfo.GpuModels)
                        {
                            // A model string such as "Xyz Max-Q Design" lower-cases to "xyz max-q
                            // design", which contains "max-q", so the flag becomes true.
                            if (model.ToString().ToLower().Contains(MaxQStr))
                            {
                                _isGraphicsCardMaxQ = true;
                                break;
                            }
                        }
                        BgLoggingHelper.Log($"_isGraphicsCardMaxQ = {_isGraphicsCardMaxQ}", LoggingLevel.Info);
                    }
                    return _isGraphicsCardMaxQ.Value;
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"MIRIVO.Bg.PerformanceControl Get IsGraphicsCardMaxQ Error: {ex}", LoggingLevel.Error);
                    return false;
                }
            }
        }

        /// <summary>
        /// The getter reads .Value directly, so it must be set before SetGpuStatus or GetGpuStatus
        /// runs; reading it while unset throws InvalidOperationException.
        /// </summary>
        public bool IsNvidiaGraphic
        {
            get { return _isNvidiaGraphics.Value; }
            set { _isNvidiaGraphics = value; }
        }

        /// <summary>
        /// Null until a subclass assigns it.
        /// </summary>
        public decimal? PL1DefaultValue { get; protected set; } = null;

        protected ICpuInfoFunctionsInterface _cpuInfoFunctions;

        /// <summary>
        /// InitSettings should run first so _platform holds the intended platform. IntelXtuReInit
        /// also calls this, which replaces _cpuInfoFunctions with a fresh instance each time.
        /// </summary>
        public void InitCpuInfoFunctions()
        {
            IntelXtuInit();

            // These four platforms use the MSR-based backend.
            if (_platform == Device.Platform.Cherry
                || _platform == Device.Platform.CherryRefresh
                || _platform == Device.Platform.KetteRefreshG9
                || _platform == Device.Platform.KetteRefreshG8)
            {
                _cpuInfoFunctions = new CpuInfoFunctionsMSR();
            }
            else if (_platform == Device.Platform.Emmett
                     || _platform == Device.Platform.Banff
                     || _platform == Device.Platform.DelBarton)
            {
                _cpuInfoFunctions = new CpuInfoFunctionsWmi();
                BgLoggingHelper.Log("Using CpuInfoFunctionsWmi", LoggingLevel.Debug);
            }
            else
            {
                // Any platform not listed above gets the dummy backend, and Start then leaves the
                // monitor thread and heartbeat timer unstarted.
                _cpuInfoFunctions = new CpuInfoFunctionsDummy();
                BgLoggingHelper.Log("Using CpuInfoFunctionsDummy", LoggingLevel.Debug);
            }
        }

        //SERVICE_STATUS_PROCESS.dwCurrentState and SERVICE_STATUS.dwCurrentState:
        //    1 - SERVICE_STOPPED                    
        //    2 - SERVICE_START_PENDING              
        //    3 - SERVICE_STOP_PENDING               
        //    4 - SERVICE_RUNNING                    
        //    5 - SERVICE_CONTINUE_PENDING           
        //    6 - SERVICE_PAUSE_PENDING              
        //    7 - SERVICE_PAUSED                     
        //
        private bool CheckXtuOcServiceStatusRunning()
        {
            // Blocks until the async status query for "XTU3SERVICE" finishes. Any exception makes
            // the method report the service as not running, so IntelXtuInit skips initialisation.
            try
            {
                var getStatus = Task.Run(async () =>
                {
                    return await WindowsNTHelper.GetNTServiceStatusAsync("XTU3SERVICE");
                });

                getStatus.Wait();
                ulong result = getStatus.Result;

                BgLoggingHelper.Log($"XTU service status = {result}", LoggingLevel.Debug);

                return result == 4; //SERVICE_RUNNING
            }
            catch (Ixvevo.Bridge.Client.Exceptions.HsaClientException ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
                WindowsNTHelper.CloseRPCConnection();
                _observer = CrossModulesObserver.GetInstance();
                _observer.Publish(CrossModulesObserver.CrossModulesObserverEvent.XtuServiceBreakDown);
                return false;
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"CheckXtuOcServiceStatusRunning exception {ex}", LoggingLevel.Debug);
                return false;
            }

        }

        /// <summary>
        /// Initialises XTU when its service runs; IntelXtuTune waits for this.
        /// </summary>
        private void IntelXtuInit()
        {
            // When the service is not running, IsIntelXtuInit stays false and callers of
            // IntelXtuTune keep waiting until a later InitCpuInfoFunctions call succeeds.
            if (IsIntelXtuInit || !CheckXtuOcServiceStatusRunning())
            {
                return;
            }

            try
            {
                // Counts attempts since the last IntelXtuReInit; it is only logged.
                XtuInitCount++;
                var init = Task.Run(async () => await IntelXTUHelper.InitializeAsync());
                // Result blocks. A failed InitializeAsync surfaces here as an exception, and the
                // catch leaves IsIntelXtuInit unchanged.
                IsIntelXtuInit = init.Result == IntelXTUInitSucess;
                BgLoggingHelper.Log($"IntelXtuInit(), count = {XtuInitCount}, IsIntelXtuInit = {IsIntelXtuInit}", LoggingLevel.Info);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"IntelXtuInit(), Error = {ex}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Clears the flag first, so any concurrent IntelXtuTune spins instead of tuning a broken
        /// connection. The five-second sleep runs on the pool thread of the failing call, which the
        /// outer Wait or Result still blocks on, so that caller stalls for at least that long.
        /// </summary>
        private void IntelXtuReInit()
        {
            IsIntelXtuInit = false;
            XtuInitCount = 0;
            Thread.Sleep(5000);
            InitCpuInfoFunctions();
        }

        /// <summary>
        /// Errors are logged or ignored, never rethrown, so the caller cannot tell whether the
        /// value was applied.
        /// </summary>
        public void IntelXtuTune(XTUTuningID id, decimal value)
        {
            var tunningProposal = new XTUClientTuningProposal
            {
                Id = (uint)id,
                Value = value
            };

            var task = Task.Run(async () =>
            {
                try
                {
                    // This loop has no timeout. The caller stays blocked in task.Wait() until
                    // IntelXtuInit marks the service initialised.
                    while (!IsIntelXtuInit)
                    {
                        await Task.Delay(PowerContext.Settings.IntervalAlgoShort);
                    }
                    await XTUTuning.XTUTune(tunningProposal);

                    DebugLog($"IntelXtuTune(), id = {id}, value = {value}");
                }
                catch (Ixvevo.Bridge.Client.Exceptions.HsaClientException ex)
                {
                    // HResult codes not listed in this switch fall through with no log and no
                    // reconnect.
                    switch (ex.HResult)
                    {
                        case (int)HsaClientException.ErrorCodes.SystemIsNotSupported:
                        case (int)HsaClientException.ErrorCodes.RpcNotAvailable:
                        case (int)HsaClientException.ErrorCodes.RpcCallFailed:
                            BgLoggingHelper.Log($"hResult: {ex.HResult}, {ex}", LoggingLevel.Error);
                            IntelXTUHelper.CloseRPCConnection();
                            WindowsNTHelper.CloseRPCConnection();
                            _observer = CrossModulesObserver.GetInstance();
                            _observer.Publish(CrossModulesObserver.CrossModulesObserverEvent.XtuServiceBreakDown);
                            IntelXtuReInit();
                            break;
                        case (int)HsaClientException.ErrorCodes.SystemError:
                            BgLoggingHelper.Log("IntelXtuTune internal service error", LoggingLevel.Error);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"IntelXtuTune(), Error = {ex.Message}", LoggingLevel.Error);
                }
            });

            // The lambda catches its own exceptions, so Wait only blocks until the tune finishes
            // or the catch blocks end.
            task.Wait();
        }

        /// <summary>
        /// On failure the result is the ActiveValue of a freshly constructed control, which cannot
        /// be told apart from a real reading; the ref overload below reports success separately.
        /// </summary>
        public decimal GetActiveValue(XTUTuningID id)
        {
            XTUClientTuningControl control;

            var task = Task.Run(async () =>
            {
                try
                {
                    control = await XTUTuning.XTUGetControl((uint)id);
                }
                catch (Ixvevo.Bridge.Client.Exceptions.HsaClientException ex)
                {
                    switch (ex.HResult)
                    {
                        case (int)HsaClientException.ErrorCodes.SystemIsNotSupported:
                        case (int)HsaClientException.ErrorCodes.RpcNotAvailable:
                        case (int)HsaClientException.ErrorCodes.RpcCallFailed:
                            BgLoggingHelper.Log($"hResult: {ex.HResult}, {ex}", LoggingLevel.Error);
                            IntelXTUHelper.CloseRPCConnection();
                            WindowsNTHelper.CloseRPCConnection();
                            _observer = CrossModulesObserver.GetInstance();
                            _observer.Publish(CrossModulesObserver.CrossModulesObserverEvent.XtuServiceBreakDown);
                            IntelXtuReInit();
                            break;
                        case (int)HsaClientException.ErrorCodes.SystemError:
                            BgLoggingHelper.Log("GetActiveValue internal service error", LoggingLevel.Error);
                            break;
                    }

                    // The HResult is stored as the Id of a placeholder control; the uint cast
                    // wraps negative codes, for example -1 becomes 4294967295.
                    control = new XTUClientTuningControl
                    {
                        Id = (uint)ex.HResult
                    };
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"GetActiveValue(): {ex.Message}", LoggingLevel.Error);
                    control = new XTUClientTuningControl
                    {
                        Id = (uint)ex.HResult
                    };
                }

                return control;
            });
            control = task.Result;
            return control.ActiveValue;
        }

        /// <summary>
        /// Returns true only when XTUGetControl completes without an exception; result is
        /// overwritten on both success and failure.
        /// </summary>
        public bool GetActiveValue(XTUTuningID id, ref decimal result)
        {
            XTUClientTuningControl control;
            bool success = false;

            var task = Task.Run(async () =>
            {
                try
                {
                    control = await XTUTuning.XTUGetControl((uint)id);
                    // success is captured by the lambda, and the outer method reads it only after
                    // task.Result has returned.
                    success = true;
                }
                catch (Ixvevo.Bridge.Client.Exceptions.HsaClientException ex)
                {
                    switch (ex.HResult)
                    {
                        case (int)HsaClientException.ErrorCodes.SystemIsNotSupported:
                        case (int)HsaClientException.ErrorCodes.RpcNotAvailable:
                        case (int)HsaClientException.ErrorCodes.RpcCallFailed:
                            BgLoggingHelper.Log($"hResult: {ex.HResult}, {ex}", LoggingLevel.Error);
                            IntelXTUHelper.CloseRPCConnection();
                            WindowsNTHelper.CloseRPCConnection();
                            _observer = CrossModulesObserver.GetInstance();
                            _observer.Publish(CrossModulesObserver.CrossModulesObserverEvent.XtuServiceBreakDown);
                            IntelXtuReInit();
                            success = false;
                            break;
                        case (int)HsaClientException.ErrorCodes.SystemError:
                            BgLoggingHelper.Log("GetActiveValue internal service error", LoggingLevel.Error);
                            success = false;
                            break;
                        // Unlike the other XTU wrappers, this overload also logs codes it does not
                        // handle.
                        default:
                            BgLoggingHelper.Log(ex.ToString(), LoggingLevel.Error);
                            success = false;
                            break;
                    }

                    control = new XTUClientTuningControl
                    {
                        Id = (uint)ex.HResult
                    };

                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"GetActiveValue(): {ex.Message}", LoggingLevel.Error);
                    control = new XTUClientTuningControl
                    {
                        Id = (uint)ex.HResult
                    };
                    success = false;
                }

                return control;
            });
            control = task.Result;
            result = control.ActiveValue;

            return success;
        }

        /// <summary>
        /// value starts at 0 and is assigned only on success, so any failure returns 0, which looks
        /// the same as a real zero reading.
        /// </summary>
        public decimal GetMonitorValue(XTUMonitorID id)
        {
            decimal value = 0;
            var task = Task.Run(async () =>
            {
                try
                {
                    value = await XTUMonitor.XTUGetValue((uint)id);
                }
                catch (Ixvevo.Bridge.Client.Exceptions.HsaClientException ex)
                {
                    switch (ex.HResult)
                    {
                        case (int)HsaClientException.ErrorCodes.SystemIsNotSupported:
                        case (int)HsaClientException.ErrorCodes.RpcNotAvailable:
                        case (int)HsaClientException.ErrorCodes.RpcCallFailed:
                            BgLoggingHelper.Log($"hResult: {ex.HResult}, {ex}", LoggingLevel.Error);
                            IntelXTUHelper.CloseRPCConnection();
                            WindowsNTHelper.CloseRPCConnection();
                            _observer = CrossModulesObserver.GetInstance();
                            _observer.Publish(CrossModulesObserver.CrossModulesObserverEvent.XtuServiceBreakDown);
                            IntelXtuReInit();
                            break;
                        case (int)HsaClientException.ErrorCodes.SystemError:
                            BgLoggingHelper.Log("GetMonitorValue internal service error", LoggingLevel.Error);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"GetMonitorValue(): {ex.Message}", LoggingLevel.Error);
                }
                return value;
            });

            value = task.Result;
            return value;
        }

        /// <summary>
        /// Reports the fan count only in the log; its lasting effect is on _threadAliveCounter,
        /// which gates later calls from the heartbeat and Resume.
        /// </summary>
        public void GetNumOfFan()
        {
            byte[] inputData = null;

            try
            {
                // The lock guards only the check, so the BIOS query below runs outside it.
                lock (_threadAliveCounterLock)
                {
                    if (_threadAliveCounter == 0)
                    {
                        BgLoggingHelper.Log("_threadAliveCounter == 0, EC take control", LoggingLevel.Debug);
                        return;
                    }
                }

                // The query passes no input bytes.
                var getFanNumber = Task.Run(async () =>
                {
                    const int BIOS_WMI_CODE_GET_NUMBER_OF_FAN = 131080;
                    return await _wmi.BiosWmiCmd_Get(BIOS_WMI_CODE_GET_NUMBER_OF_FAN, 16, inputData, 0, 4);
                });

                getFanNumber.Wait();
                var result = getFanNumber.Result;
                // An empty or null reply is not a success: it is left unlogged and the counter
                // below is kept, so the next heartbeat or resume queries again.
                if (result != null && result.Length != 0)
                {
                    BgLoggingHelper.Log($"Number of fan = {result[0]}", LoggingLevel.Info);
                }

                lock (_threadAliveCounterLock)
                {
                    // After a query that answers, the counter stays 0, so later heartbeats and
                    // resumes skip the query until the monitor loop's next pass raises it.
                    if (result != null && result.Length != 0) { _threadAliveCounter = 0; } //set this variable to 0 if get number of fan success
                }

            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"GetNumOfFanAsync error {ex.Message}", LoggingLevel.Fatal);
            }
        }

        /// <summary>
        /// Returns the first reply byte (0 to 255), or -1 when the reply is empty or the call
        /// throws.
        /// </summary>
        public int GetIRSensorValue()
        {
            byte[] inputData = null;
            int value = -1;

            var getIRstatus = Task.Run(async () =>
            {
                try
                {
                    const int BIOS_WMI_CODE_GET_IR_SENSOR_STATUS = 131080;
                    byte [] result = await _wmi.BiosWmiCmd_Get(BIOS_WMI_CODE_GET_IR_SENSOR_STATUS, 35, inputData, 0, 4);
                    if (result != null && result.Length != 0)
                    {
                        value = result[0];
                        DebugLog($"=====IR sensor: {value}=====");
                    }

                    //For Emmett EVT machine, IR Wmi default return null value
                    else if (_platform == Device.Platform.Others)
                    {
                        value = -1;
                    }

                    else
                    {
                        DebugLog("Error getting IR value. Check if support");
                    }
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"GetIRSensorValue(), error: {ex.Message}", LoggingLevel.Error);
                }
                return value;
            });
            // Blocks the caller until the query finishes.
            value =getIRstatus.Result;
            return value;
        }

        /// <summary>
        /// Blocks until the BIOS set call finishes, and its return value is discarded.
        /// Convert.ToByte turns true into 1 and false into 0. Exceptions are not caught here and
        /// reach the caller wrapped in an AggregateException by Wait.
        /// </summary>
        public void SetTGPAsync(bool enable)
        {
            const int BIOS_WMI_CODE_SET_TGP = 131080;
            var inputData = new Byte[1]
            {
                Convert.ToByte(enable)
            };
            DebugLog($"SetTGPAsync(), enable = {enable}");

            var setTgp = Task.Run(async () =>
            {
                return await _wmi.BiosWmiCmd_Set(BIOS_WMI_CODE_SET_TGP, 34, inputData);
            });

            setTgp.Wait();
        }

        public void SetGpuCommand(GpuStatus gpuStatus)
        {
            // Only the first three bytes are set below; the fourth stays 0, so TGPOnOnly sends [1,
            // 0, 1, 0].
            Byte[] inputData = new byte[4];
            switch (gpuStatus)
            {
                case GpuStatus.TGPandPPABOff:
                    inputData[0] = 0;
                    inputData[1] = 0;
                    inputData[2] = 1;
                    break;
                case GpuStatus.TGPOnOnly:
                    inputData[0] = 1;
                    inputData[1] = 0;
                    inputData[2] = 1;
                    break;
                case GpuStatus.PPABOnOnly:
                    inputData[0] = 0;
                    inputData[1] = 1;
                    inputData[2] = 1;
                    break;
                case GpuStatus.GpuLock:
                    inputData[0] = 0;
                    inputData[1] = 0;
                    inputData[2] = 2;
                    break;
                default:
                    // An unmatched status is only logged, and no WMI call is made.
                    BgLoggingHelper.Log("SetGpuCommand(): input status mismatch", LoggingLevel.Debug);
                    return;
            }
            DebugLog($"SetGpuCommand(): {gpuStatus.ToString()}");

            const int BIOS_WMI_CODE_SET_GPU_STATUS = 131080;
            try
            {
                var setGpuStatus = Task.Run(async () =>
                {
                    return await _wmi.BiosWmiCmd_Set(BIOS_WMI_CODE_SET_GPU_STATUS, 34, inputData);
                });

                setGpuStatus.Wait();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"SetGpuCommand() Error: {ex}", LoggingLevel.Fatal);
            }
            return;
        }

        /// <summary>
        /// Each argument goes into one byte in order. Convert.ToByte throws OverflowException for
        /// values outside 0 to 255, and it runs before the try, so such values reach the caller.
        /// When IsNvidiaGraphic is false the method sends nothing.
        /// </summary>
        public void SetGpuStatus(int cTGP, int ppab, int dState, int gps)
        {

            Byte[] inputData = new byte[4];
            inputData[0] = Convert.ToByte(cTGP);
            inputData[1] = Convert.ToByte(ppab);
            inputData[2] = Convert.ToByte(dState);
            inputData[3] = Convert.ToByte(gps);

            if (IsNvidiaGraphic)
            {
                const int BIOS_WMI_CODE_SET_GPU_STATUS = 131080;
                try
                {
                    var setGpuStatus = Task.Run(async () =>
                    {
                        return await _wmi.BiosWmiCmd_Set(BIOS_WMI_CODE_SET_GPU_STATUS, 34, inputData);
                    });

                    setGpuStatus.Wait();
                    DebugLog($"SetGpu: [{cTGP}, {ppab}, {dState}, {gps}]");
                }

                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"SetGpuStatus() Error: {ex}", LoggingLevel.Fatal);
                }
            }
        }

        //CPU: 0 --> Default, 100 --> Fan Max (In Performance mode:120%, M123)
        //GPU: 0 --> Default, 100 --> Fan Max (In Performance mode: 120%, M123)
        public void SetFanLevel(int cpuFanLevel, int gpuFanLevel)
        {

            // Values outside 0 to 255 throw OverflowException here, outside the try, so they reach
            // the caller; 120 fits in the byte, but 300 does not.
            var input = new byte[2]
            {
                Convert.ToByte(cpuFanLevel),
                Convert.ToByte(gpuFanLevel)
            };

            const int BIOS_WMI_CODE_SET_FAN_LEVEL = 131080;

            try
            {
                var setFanLevel = Task.Run(async () =>
                {
                    return await _wmi.BiosWmiCmd_Set(BIOS_WMI_CODE_SET_FAN_LEVEL, 46, input);
                });

                setFanLevel.Wait();
                DebugLog($"SetFanLevel(): CPU: {cpuFanLevel}, GPU:{gpuFanLevel}");
                BgLoggingHelper.Log($"SetFanLevel(): CPU: {cpuFanLevel}, GPU:{gpuFanLevel}", LoggingLevel.Debug);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"SetFanLevel() Error: {ex}", LoggingLevel.Fatal);
            }
            return;
        }

        /// <summary>
        /// Returns four zero bytes when IsNvidiaGraphic is false, or when the reply is empty or the
        /// call throws. Otherwise it returns the raw reply as given, so its length depends on the
        /// BIOS.
        /// </summary>
        public Byte[] GetGpuStatus()
        {
            Byte[] inputData = new byte[4];

            const int BIOS_WMI_CODE_GET_GPU_STATUS = 131080;

            if (IsNvidiaGraphic)
            {
                var getGpuStatus = Task.Run(async () =>
                {
                    try
                    {
                        byte[] result = await _wmi.BiosWmiCmd_Get(BIOS_WMI_CODE_GET_GPU_STATUS, 33, null, 0, 128);
                        if (result != null && result.Length != 0)
                        {
                            return result;
                        }
                        else
                        {
                            return new byte[4];
                        }
                    }
                    catch (Exception ex)
                    {
                        BgLoggingHelper.Log($"GetGpuStatus(), error: {ex.Message}", LoggingLevel.Error);
                        return new byte[4];
                    }
                });

                inputData = getGpuStatus.Result;
            }
            return inputData;
        }

        /// <summary>
        /// An empty reply or an exception yields 128 zero bytes instead of an error, and a caller
        /// sees this as a table of zeros.
        /// </summary>
        public Byte[] GetFanSpeedMappingTable()
        {
            var getMappingTable = Task.Run(async () =>
            {
                const int BIOS_WMI_CODE_GET_FAN_MAPPING_TABLE = 131080;
                try
                {
                    byte[] result = await _wmi.BiosWmiCmd_Get(BIOS_WMI_CODE_GET_FAN_MAPPING_TABLE, 47, null, 0, 128);
                    if (result != null && result.Length != 0)
                    {
                        return result;
                    }
                    else
                    {
                        BgLoggingHelper.Log("GetFanSpeedMappingTable(), WMI return null", LoggingLevel.Error);
                        return new byte[128];
                    }
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"GetFanSpeedMappingTable(), error: {ex.Message}", LoggingLevel.Error);
                    return new byte[128];
                }

            });
            return getMappingTable.Result;
        }
        #endregion



        /// <summary>
        /// Must run before Start so that InitCpuInfoFunctions sees the platform. PowerContext
        /// settings supply IntervalHeartbeat and IntervalAlgoShort, so overrides should still call
        /// this base.
        /// </summary>
        public virtual void InitSettings(Device.Platform platform, PerformanceMode mode)
        {
            _platform = platform;
            PowerContext.InitSettings(_platform, mode);
        }

        /// <summary>
        /// Raised by a System.Timers.Timer with AutoReset, so it runs on a pool thread, and a tick
        /// that outlasts the interval can overlap the next one.
        /// </summary>
        public virtual void OnTimedEventHearbeat(object source, ElapsedEventArgs e)
        {
            BgLoggingHelper.Log("OnTimedEventHearbeat", LoggingLevel.Info);

            GetNumOfFan();

            //Tuning process move from WMI event to Heartbeat
            //For some model would got the event without value
            decimal currentPL1 = _cpuInfoFunctions.GetCpuPL1();
            // Writes back the PL1 just read, so on every tick the backend re-applies its own
            // current value.
            _cpuInfoFunctions.TunePL1(currentPL1);
        }

        /// <summary>
        /// The null check stops a second Elapsed subscription. The interval is read only at
        /// creation, so a later settings change takes effect only after Stop clears the timer and a
        /// new one is built.
        /// </summary>
        private void StartHearbeatTimer()
        {
            if (_timerHeartbeat == null)
            {
                _timerHeartbeat = new System.Timers.Timer();
                _timerHeartbeat.Interval = PowerContext.Settings.IntervalHeartbeat;
                _timerHeartbeat.Elapsed += OnTimedEventHearbeat;
                _timerHeartbeat.AutoReset = true;
                _timerHeartbeat.Enabled = true;
            }
        }

        /// <summary>
        /// The thread is created once per instance; Stop does not clear _perfCtrlThread, so this
        /// never builds a second one.
        /// </summary>
        private void StartMonitorThread()
        {
            if (_perfCtrlThread == null)
            {
                // A background thread does not keep the process alive on shutdown.
                _perfCtrlThread = new Thread(new ParameterizedThreadStart(MonitorThread));
                _perfCtrlThread.IsBackground = true;
                _perfCtrlThread.Start();
            }
        }

        /// <summary>
        /// Start passes no argument to the thread, so data is null.
        /// </summary>
        public abstract void MonitorThread(object data);
        public abstract void SetPL1DefaultValue(bool isDynamicPl1 = true);
        /// <summary>
        /// Resume calls this without arguments, so parameters is null there.
        /// </summary>
        public abstract void SetPerformanceMode(string parameters = null);
        public abstract void ResetParameters();
        public abstract void SetDataToStorage(PerformanceMode mode, object value);
        public abstract object ReadPl1FromStorageInstance(PerformanceMode mode);
        public abstract PerformanceMode GetPerformaceModeFromSInstance();
        public abstract void SetSkinTemperature(int value);
        public abstract void SetFanMode(int value);

        /// <summary>
        /// Logs at Info level.
        /// </summary>
        public void DebugLog(string message)
        {
            BgLoggingHelper.Log(message, LoggingLevel.Info);
        }

        /// <summary>
        /// IsRunning is set before anything else and Stop never clears it, so any later Start call
        /// returns at once. With a dummy backend, IsRunning is still true but no thread or timer
        /// exists.
        /// </summary>
        public void Start()
        {
            if (!this.IsRunning)
            {
                this.IsRunning = true;

                InitCpuInfoFunctions();
                if (_cpuInfoFunctions.GetCpuInfoType() != CpuInfoType.Dummy)
                {
                    StartMonitorThread();
                    StartHearbeatTimer();

                    BgLoggingHelper.Log("PowerControlBase.Start", LoggingLevel.Debug);
                }
            }            
        }

        public void Stop()
        {
            try
            {
                BgLoggingHelper.Log("PowerControlBase.Stop", LoggingLevel.Debug);

                // The timer is cleared after disposal, so a later Resume creates a new one.
                if (_timerHeartbeat != null)
                {
                    _timerHeartbeat.Stop();
                    _timerHeartbeat.Elapsed -= OnTimedEventHearbeat;
                    _timerHeartbeat.Dispose();
                    _timerHeartbeat = null;
                }
                
                // The thread reference and IsRunning are left as they are.
                if (_perfCtrlThread != null) { _perfCtrlThread.Abort(); }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("PowerControlBase.Stop error " + ex.Message, LoggingLevel.Fatal);
            }
        }

        /// <summary>
        /// The timer is stopped but not disposed, so Resume can restart the same instance.
        /// </summary>
        public void Suspend()
        {
            try
            {
                BgLoggingHelper.Log("PowerControlBase.Suspend", LoggingLevel.Debug);
                if (_timerHeartbeat != null) { _timerHeartbeat.Stop(); }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("PowerControlBase.Suspend error " + ex.Message, LoggingLevel.Fatal);
            }

            // Runs after the try, so the event is reset even when stopping the timer throws.
            _switchSettingCritialSection.Reset();
        }

        public void Resume()
        {
            try
            {
                // The event is set before anything else can fail, so a later exception in Resume
                // still leaves it signalled.
                _switchSettingCritialSection.Set();

                BgLoggingHelper.Log("PowerControlBase.Resume", LoggingLevel.Debug);

                // If Start never ran, _cpuInfoFunctions is null; the resulting exception is caught
                // below, and nothing after this point runs.
                if (_cpuInfoFunctions.GetCpuInfoType() != CpuInfoType.Dummy)
                {
                    if (_timerHeartbeat != null) { _timerHeartbeat.Start(); }
                    else { StartHearbeatTimer(); }
                }

                // Queries again only while _threadAliveCounter is non-zero.
                GetNumOfFan();

                var currentPL1 = _cpuInfoFunctions.GetCpuPL1();
                BgLoggingHelper.Log($"PowerControlBase.Resume currentPL1 = {currentPL1}", LoggingLevel.Info);

                // The PL1 just read is re-applied after resume, as the heartbeat does on each
                // tick.
                _cpuInfoFunctions.TunePL1(currentPL1);

                // Runs last, once the timer and PL1 are restored, and any exception it throws is
                // caught and logged below.
                SetPerformanceMode();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("PowerControlBase.Resume error " + ex.Message, LoggingLevel.Fatal);
            }
        }
    }
}
