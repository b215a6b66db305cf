/*
 * Covers the helpers around the loop: the XTU connection set up by InitCpuInfoFunctions and its
 * error handling, the system readings, the BIOS command wrappers of PowerControlBase, and the
 * heartbeat timer. Failures are injected by writing a bridge error name or a service state into
 * the device file. Results are checked through return values, BIOS read-backs and log lines.
 */
using System.Threading.Tasks;
using Xunit;

using MIRIVO.Bg.PerformanceControl.Model;
using MIRIVO.Bg.PerformanceControl.Model.Enum;
using MIRIVO.Cross.CommonLib.Device;
using static MIRIVO.Bg.PerformanceControl.Model.Const.MirivoHsaConsts;

namespace MIRIVO.Bg.PerformanceControl.Tests
{
    public class ServiceTests : DeviceTest
    {
        /// <summary>
        /// Builds a Cherry controller and runs only the backend setup, without starting a loop, so
        /// IsIntelXtuInit reflects the service entry in the device file at that moment.
        /// </summary>
        private static PowerControlBase XtuStarted()
        {
            PowerControlBase powerControl = PowerControlFactory.Get(Platform.Cherry);
            powerControl.InitCpuInfoFunctions();
            return powerControl;
        }

        [Fact]
        public void XtuInitialisesWhenItsServiceRunsThenTunesAndMonitors()
        {
            PowerControlBase powerControl = XtuStarted();
            Assert.True(powerControl.IsIntelXtuInit);

            powerControl.IntelXtuTune(XTUTuningID.PL1, 40);
            Assert.Equal(40m, powerControl.GetActiveValue(XTUTuningID.PL1));
            Assert.Equal(40m, powerControl.GetMonitorValue(XTUMonitorID.CPUPackagePower));
            Assert.Equal(80m, powerControl.GetMonitorValue(XTUMonitorID.CPUTemperature));

            // With the XTU service entry set to 1, a new setup leaves XTU uninitialised.
            Set("services", "XTU3SERVICE", 1);
            Assert.False(XtuStarted().IsIntelXtuInit);
        }

        [Fact]
        public void XtuBridgeFailureClosesConnectionsPublishesAndReinitialises()
        {
            PowerControlBase powerControl = XtuStarted();

            Set("bridge", "error", "SystemError");
            decimal value = 0;
            // SystemError fails the call and is logged, but XTU stays initialised; only the
            // RpcCallFailed below closes the connections and drops it.
            Assert.False(powerControl.GetActiveValue(XTUTuningID.PL1, ref value));
            Assert.Contains("GetActiveValue internal service error", Log);
            Assert.True(powerControl.IsIntelXtuInit);

            Set("bridge", "error", "RpcCallFailed");
            // A monitor read that fails returns 0.
            Assert.Equal(0m, powerControl.GetMonitorValue(XTUMonitorID.CPUPackagePower));
            Assert.Contains("IntelXTUHelper: RPC connection closed", Log);
            Assert.Contains("WindowsNTHelper: RPC connection closed", Log);
            Assert.Contains("CrossModulesObserver.Publish: XtuServiceBreakDown", Log);
            Assert.False(powerControl.IsIntelXtuInit);
        }

        [Fact]
        public async Task SystemReadingsComeFromTheDeviceAndAreZeroForOtherGpusOrOnFailure()
        {
            Assert.Equal("80", await SystemPerformanceHelper.GetTemperature(SystemType.CPU));
            Assert.Equal("65", await SystemPerformanceHelper.GetTemperature(SystemType.GPU));
            Assert.Equal(35, await SystemPerformanceHelper.GetPercentage(SystemType.CPU));
            Assert.Equal(50, await SystemPerformanceHelper.GetPercentage(SystemType.GPU));
            Assert.Equal(45, await SystemPerformanceHelper.GetPercentage(SystemType.Memory));

            // Without an Nvidia card the GPU temperature and usage fall back to 0.
            Set("homeInfo", "nvidia", false);
            Assert.Equal("0", await SystemPerformanceHelper.GetTemperature(SystemType.GPU));
            Assert.Equal(0, await SystemPerformanceHelper.GetPercentage(SystemType.GPU));

            // RpcNotAvailable also yields 0, closes the connection and publishes a request to scan
            // for the RPC server.
            Set("bridge", "error", "RpcNotAvailable");
            Assert.Equal("0", await SystemPerformanceHelper.GetTemperature(SystemType.CPU));
            Assert.Contains("HomeInfoHelper: RPC connection closed", Log);
            Assert.Contains("CrossModulesObserver.Publish: PerformanceControl_ScanRpcServer", Log);
        }

        [Fact]
        public void BiosCallsSendTheBytesTheCodeBuildsAndReadThemBack()
        {
            PowerControlBase powerControl = PowerControlFactory.Get(Platform.Cherry);
            powerControl.IsNvidiaGraphic = true;

            // The bytes are set with type 34 and read back from type 33 through the stub's
            // read-back map.
            powerControl.SetGpuStatus(1, 0, 1, 80);
            Assert.Equal(new byte[] { 1, 0, 1, 80 }, powerControl.GetGpuStatus());
            // SetTGPAsync(false) clears only the first byte.
            powerControl.SetTGPAsync(false);
            Assert.Equal(new byte[] { 0, 0, 1, 80 }, powerControl.GetGpuStatus());
            // GpuLock writes 2 into the third byte and zeroes the target, and Idle afterwards
            // leaves the stored bytes unchanged.
            powerControl.SetGpuCommand(GpuStatus.GpuLock);
            Assert.Equal(new byte[] { 0, 0, 2, 0 }, powerControl.GetGpuStatus());
            powerControl.SetGpuCommand(GpuStatus.Idle);
            Assert.Equal(new byte[] { 0, 0, 2, 0 }, powerControl.GetGpuStatus());

            powerControl.SetFanLevel(30, 28);
            Assert.Equal(new byte[] { 30, 28 }, Bios(46));
            Assert.Equal(40, powerControl.GetIRSensorValue());
            powerControl.GetNumOfFan();
            Assert.Contains("Number of fan = 2", Log);
            Assert.True(powerControl.IsGraphicsCardMaxQ);
            Assert.Equal(new byte[] { 11, 15, 30 }, System.Linq.Enumerable.Take(powerControl.GetFanSpeedMappingTable(), 3));

            // With an empty BIOS section every get returns no bytes, and the wrappers then give
            // zeros of the expected size, or -1 for the IR sensor.
            Device["bios"] = new Newtonsoft.Json.Linq.JObject();
            WriteDevice();
            powerControl.IsNvidiaGraphic = false;
            Assert.Equal(new byte[4], powerControl.GetGpuStatus());
            Assert.Equal(-1, powerControl.GetIRSensorValue());
            Assert.Equal(new byte[128], powerControl.GetFanSpeedMappingTable());
        }

        [Fact]
        public void HeartbeatRunsAtTheSettingsIntervalAndReappliesPL1()
        {
            // The heartbeat fires every 100 ms, and after three beats PL1 must still be 35.
            Start(settings => settings.IntervalHeartbeat = 100);

            WaitFor(() => Count("OnTimedEventHearbeat") >= 3);
            Assert.Equal(35m, MsrPL1);
        }
    }
}
