// Stand-in for the bridge client's Windows NT SDK: service states come from the "services" section
// of the device file (4 = running); a service not named there is stopped (1).
using System.Threading.Tasks;

using MIRIVO.Cross.Logging;
using Stubs;

namespace Ixvevo.Bridge.Client.SDKs.WindowsNTSDK
{
    public static class WindowsNTHelper
    {
        public static Task<ulong> GetNTServiceStatusAsync(string serviceName)
        {
            DeviceFile.BridgeCall();
            return Task.FromResult((ulong?)DeviceFile.Get("services", serviceName) ?? 1);
        }

        public static void CloseRPCConnection()
        {
            BgLoggingHelper.Log("WindowsNTHelper: RPC connection closed", LoggingLevel.Debug);
        }
    }
}
