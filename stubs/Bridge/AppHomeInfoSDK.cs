// Stand-in for the bridge client's home information SDK: GPU, CPU and memory readings come from
// the "homeInfo" section of the device file.
using System.Threading.Tasks;

using MIRIVO.Cross.Logging;
using Stubs;

namespace Ixvevo.Bridge.Client.SDKs.AppHomeInfoSDK
{
    public static class HomeInfoHelper
    {
        public static Task<bool> ChechIfnVidiaAsync()
        {
            DeviceFile.BridgeCall();
            return Task.FromResult((bool?)DeviceFile.Get("homeInfo", "nvidia") ?? false);
        }

        public static Task<int> GetnVidiaGPUTempAsync()
        {
            DeviceFile.BridgeCall();
            return Task.FromResult((int?)DeviceFile.Get("homeInfo", "gpuTemperature") ?? 0);
        }

        public static Task<int> GetCPUTempAsync()
        {
            DeviceFile.BridgeCall();
            return Task.FromResult((int?)DeviceFile.Get("homeInfo", "cpuTemperature") ?? 0);
        }

        public static Task<double> GetnVidiaGPUUsageAsync()
        {
            DeviceFile.BridgeCall();
            return Task.FromResult((double?)DeviceFile.Get("homeInfo", "gpuUsage") ?? 0);
        }

        public static Task<double> GetMemoryUsageAsync()
        {
            DeviceFile.BridgeCall();
            return Task.FromResult((double?)DeviceFile.Get("homeInfo", "memoryUsage") ?? 0);
        }

        public static void CloseRPCConnection()
        {
            BgLoggingHelper.Log("HomeInfoHelper: RPC connection closed", LoggingLevel.Debug);
        }
    }
}
