/*
 * Picks the platform from the board id, gets a power control for it, records whether the GPU is
 * Nvidia, loads settings for the stored mode and starts it, then serves one standard-input command
 * per line until stop or end of input. A failing command is logged and does not end the loop.
 */
using System;
using System.Threading.Tasks;

using Ixvevo.Bridge.Client.SDKs.AppHomeInfoSDK;
using MIRIVO.Bg.PerformanceControl.Model;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.Logging;

namespace MIRIVO.Bg.PerformanceControl
{
    /// <summary>
    /// The service host. Standard input stands for the pipe server and the system's power events,
    /// one command a line.
    /// </summary>
    public static class Program
    {
        private const string Usage = "Commands: a JSON line (performance mode settings), suspend, resume, reset, stop";

        public static void Main()
        {
            Platform platform = GetPlatformHelper.SsidToPlatform(GetDeviceFeatureHelper.Ssid);
            PowerControlBase powerControl = PowerControlFactory.Get(platform);
            // Waits on the async check, so the flag is set before InitSettings and Start.
            powerControl.IsNvidiaGraphic = Task.Run(async () => await HomeInfoHelper.ChechIfnVidiaAsync()).Result;
            powerControl.InitSettings(platform, PerformanceControlStorageDataHelper.StorageInfo.Mode);
            powerControl.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    // Matching is done after trimming and is case-sensitive, so "Stop" falls to
                    // default and prints the usage.
                    switch (line.Trim())
                    {
                        case "suspend":
                            powerControl.Suspend();
                            break;
                        case "resume":
                            powerControl.Resume();
                            break;
                        case "reset":
                            powerControl.ResetParameters();
                            break;
                        case "stop":
                            powerControl.Stop();
                            // Returning here skips the final Stop below, so Stop runs only once.
                            return;
                        default:
                            // The untrimmed line goes to SetPerformanceMode when its first
                            // non-blank character is "{".
                            if (line.TrimStart().StartsWith("{"))
                            {
                                powerControl.SetPerformanceMode(line);
                            }
                            else
                            {
                                Console.WriteLine(Usage);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"Command '{line}' error: {ex}", LoggingLevel.Error);
                }
            }
            // Reached when standard input ends, since ReadLine then gives null.
            powerControl.Stop();
        }
    }
}
