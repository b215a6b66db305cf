// Stand-in for WMI and the BIOS WMI interface. WMI values come from the "wmi" section of the
// device file (class -> property -> value; an array is one value per instance, one per line).
// BIOS commands come from the "bios" section (command type -> bytes); a set is kept and read back
// by the matching get, so a GPU status set (type 34) is what the get (type 33) returns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

using Stubs;

namespace MIRIVO.Cross.CommonLib.SysInfoHsaClient.Wmi
{
    public interface IWmiFunctionsInterface
    {
        Task<byte[]> BiosWmiCmd_Get(int command, int commandType, byte[] inputData, int inputSize, int outputSize);
        Task<bool> BiosWmiCmd_Set(int command, int commandType, byte[] inputData);
        string GetWmiPropertyValue(string className, string propertyName, string wmiNamespace);
    }

    public class WmiFunctions : IWmiFunctionsInterface
    {
        private static readonly Dictionary<int, int> ReadBackType = new Dictionary<int, int> { { 34, 33 } };

        public Task<byte[]> BiosWmiCmd_Get(int command, int commandType, byte[] inputData, int inputSize, int outputSize)
        {
            JToken bytes = DeviceFile.Get("bios", commandType.ToString());
            byte[] result = bytes == null ? new byte[0] : bytes.Select(value => (byte)value).Take(outputSize).ToArray();
            return Task.FromResult(result);
        }

        /// <summary>
        /// Writes the input over the stored bytes, from the first byte on.
        /// </summary>
        public async Task<bool> BiosWmiCmd_Set(int command, int commandType, byte[] inputData)
        {
            int readBackType = ReadBackType.TryGetValue(commandType, out int getType) ? getType : commandType;
            byte[] stored = await BiosWmiCmd_Get(command, readBackType, null, 0, int.MaxValue);
            byte[] result = inputData.Concat(stored.Skip(inputData.Length)).ToArray();
            DeviceFile.Set("bios", readBackType.ToString(), new JArray(result.Select(value => (int)value)));
            return true;
        }

        public string GetWmiPropertyValue(string className, string propertyName, string wmiNamespace)
        {
            JToken value = DeviceFile.Get("wmi", className)?[propertyName];
            return value is JArray instances ? string.Join("\n", instances) : value?.ToString();
        }
    }
}
