// Stand-in for the bridge client's XTU SDK: tuning and monitor values by id come from the
// "xtu" section of the device file; a tuned value is kept and read back.
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

using MIRIVO.Cross.Logging;
using Ixvevo.Bridge.Client.SDKs.WindowsNTSDK;
using Stubs;

namespace Ixvevo.Bridge.Client.SDKs.AppIntelXTUSDK
{
    public class XTUClientTuningProposal
    {
        public uint Id { get; set; }
        public decimal Value { get; set; }
    }

    public class XTUClientTuningControl
    {
        public uint Id { get; set; }
        public decimal ActiveValue { get; set; }
    }

    public static class XTUTuning
    {
        public static Task XTUTune(XTUClientTuningProposal proposal)
        {
            DeviceFile.BridgeCall();
            DeviceFile.Set("xtu", proposal.Id.ToString(), proposal.Value);
            return Task.CompletedTask;
        }

        public static Task<XTUClientTuningControl> XTUGetControl(uint id)
        {
            DeviceFile.BridgeCall();
            return Task.FromResult(new XTUClientTuningControl { Id = id, ActiveValue = (decimal?)DeviceFile.Get("xtu", id.ToString()) ?? 0 });
        }
    }

    public static class XTUMonitor
    {
        public static Task<decimal> XTUGetValue(uint id)
        {
            DeviceFile.BridgeCall();
            return Task.FromResult((decimal?)DeviceFile.Get("xtu", id.ToString()) ?? 0);
        }
    }

    public static class IntelXTUHelper
    {
        public const string XtuServiceName = "XTU3SERVICE";

        /// <summary>
        /// 1 when the XTU service runs, else 0.
        /// </summary>
        public static async Task<int> InitializeAsync()
        {
            DeviceFile.BridgeCall();
            return await WindowsNTHelper.GetNTServiceStatusAsync(XtuServiceName) == 4 ? 1 : 0;
        }

        public static void CloseRPCConnection()
        {
            BgLoggingHelper.Log("IntelXTUHelper: RPC connection closed", LoggingLevel.Debug);
        }
    }
}
