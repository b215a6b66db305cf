/*
 * Reads CPU and GPU temperatures and CPU, GPU and memory usage. Most readings come from
 * HomeInfoHelper; CPU usage comes from WMI. Errors are logged and the method returns 0. On an
 * HsaClientException the RPC connection is also closed and PerformanceControl_ScanRpcServer is
 * published on the shared observer.
 */
using System;
using System.Threading.Tasks;

using MIRIVO.Cross.Logging;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.SysInfoHsaClient.Wmi;

using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.SDKs.AppHomeInfoSDK;

using static MIRIVO.Bg.PerformanceControl.Model.Const.MirivoHsaConsts;
using static MIRIVO.Cross.CommonLib.CrossModulesObserver;

namespace MIRIVO.Bg.PerformanceControl.Model
{
    public static class SystemPerformanceHelper
    {
        /// <summary>
        /// Only holds the last observer fetched in a catch block. Each catch fetches it again
        /// before publishing.
        /// </summary>
        private static CrossModulesObserver _observer;

        /// <summary>
        /// Returns the temperature as a string. It returns "0" for a non-Nvidia GPU, for a
        /// SystemType with no case, and after any exception.
        /// </summary>
        public static async Task<string> GetTemperature(SystemType systemType)
        {
            var result = 0;

            try
            {
                switch (systemType)
                {
                    case SystemType.GPU:
                        {
                            bool isnvidia = await HomeInfoHelper.ChechIfnVidiaAsync();

                            // The GPU temperature is only queried when the GPU reports as Nvidia.
                            // Otherwise the result stays 0.
                            if (!isnvidia)
                            {
                                break;
                            }

                            result = await HomeInfoHelper.GetnVidiaGPUTempAsync();
                        }
                        break;

                    case SystemType.CPU:
                        {
                            result = await HomeInfoHelper.GetCPUTempAsync();
                        }
                        break;
                }
            }
            catch (HsaClientException ex)
            {
                BgLoggingHelper.Log(ex.ToString(), LoggingLevel.Error);
                HomeInfoHelper.CloseRPCConnection();
                _observer = CrossModulesObserver.GetInstance();
                _observer.Publish(CrossModulesObserverEvent.PerformanceControl_ScanRpcServer);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(ex.ToString(), LoggingLevel.Error);
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns the usage for the requested component. It returns 0 for a non-Nvidia GPU, for
        /// Memory or CPU reads that fail, for a SystemType with no case, and after any exception.
        /// </summary>
        public static async Task<double> GetPercentage(SystemType systemType)
        {
            double result = 0;

            try
            {
                switch (systemType)
                {
                    case SystemType.GPU:
                        {
                            bool isnvidia = await HomeInfoHelper.ChechIfnVidiaAsync();

                            if (isnvidia)
                            {
                                result = await HomeInfoHelper.GetnVidiaGPUUsageAsync();
                            }
                        }
                        break;

                    case SystemType.CPU:
                        {
                            WmiFunctions wmiFunctions = new WmiFunctions();

                            // If parsing fails, TryParse sets result to 0. So an unreadable WMI
                            // value gives 0 rather than throwing.
                            double.TryParse(wmiFunctions.GetWmiPropertyValue("Win32_PerfFormattedData_Counters_ProcessorInformation", "_Total", null), out result);
                            break;
                        }
                    case SystemType.Memory:
                        {
                            result = await HomeInfoHelper.GetMemoryUsageAsync();
                        }
                        break;
                }
            }
            catch (HsaClientException ex)
            {
                BgLoggingHelper.Log(ex.ToString(), LoggingLevel.Error);
                HomeInfoHelper.CloseRPCConnection();
                _observer = CrossModulesObserver.GetInstance();
                _observer.Publish(CrossModulesObserverEvent.PerformanceControl_ScanRpcServer);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(ex.ToString(), LoggingLevel.Error);
            }

            return result;
        }
    }
}
