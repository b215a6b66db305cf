// Stand-in support: the one device file (JSON) that every stand-in in stubs/ reads in place of the
// hardware, the BIOS, WMI and the bridge service. Its path comes from the environment variable
// DEVICE_FILE. It is read again on every read, so that a running program sees an edit; values that
// the code writes are kept in memory for that file and read back before the file's own.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

using Ixvevo.Bridge.Client.Exceptions;

namespace Stubs
{
    public static class DeviceFile
    {
        public const string PathVariable = "DEVICE_FILE";

        private static readonly Dictionary<string, JToken> Written = new Dictionary<string, JToken>();
        private static string _writtenPath;

        /// <summary>
        /// The device file's path; the values written for another file are dropped.
        /// </summary>
        private static string DevicePath()
        {
            string path = Environment.GetEnvironmentVariable(PathVariable);
            if (path != _writtenPath)
            {
                Written.Clear();
                _writtenPath = path;
            }
            return path;
        }

        /// <summary>
        /// The value of key in section, or null when the file has none.
        /// </summary>
        public static JToken Get(string section, string key)
        {
            lock (Written)
            {
                string path = DevicePath();
                if (Written.TryGetValue(section + "/" + key, out JToken written))
                {
                    return written;
                }
                JObject device = JObject.Parse(File.ReadAllText(path));
                return (device.GetValue(section, StringComparison.OrdinalIgnoreCase) as JObject)?.GetValue(key, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static void Set(string section, string key, JToken value)
        {
            lock (Written)
            {
                DevicePath();
                Written[section + "/" + key] = value;
            }
        }

        /// <summary>
        /// A bridge call fails with the HsaClientException code named by "bridge": { "error": ... }.
        /// </summary>
        public static void BridgeCall()
        {
            JToken error = Get("bridge", "error");
            if (error != null && error.Type != JTokenType.Null)
            {
                throw new HsaClientException((HsaClientException.ErrorCodes)Enum.Parse(typeof(HsaClientException.ErrorCodes), (string)error));
            }
        }
    }
}
