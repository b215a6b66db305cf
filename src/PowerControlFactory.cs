/*
 * Picks the power-control class for a platform from a JSON map of platform to type and creates it
 * with Activator. It returns AdaptivePowerControl when the platform is not in the map or when
 * loading, creating or casting fails.
 */
using System;
using System.Collections.Generic;

using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.CommonDataLoader;
using MIRIVO.Cross.Logging;

namespace MIRIVO.Bg.PerformanceControl.Model
{
    public static class PowerControlFactory
    {
        private const string PlatformSettingsJsonFilePrefix = "MIRIVO.Cross.CommonDataLoader.PowerControl";
        /// <summary>
        /// Every Get overwrites this map, so it only holds the last loaded contents.
        /// </summary>
        private static Dictionary<Platform, Type> AlgorithmMap =
            new Dictionary<Platform, Type>();

        public static PowerControlBase Get(Platform platform)
        {
            try
            {
                // The map is reloaded on every call, so edits to the JSON take effect on the next
                // Get; a loader exception is caught below.
                AlgorithmMap = JsonHelper.JsonLoader<Dictionary<Platform, Type>>(
                    PlatformSettingsJsonFilePrefix + ".PerformanceControlAlgorithm.json");
                if (AlgorithmMap.ContainsKey(platform))
                {
                    BgLoggingHelper.Log($"Platform: {platform} -> {AlgorithmMap[platform].ToString()}", LoggingLevel.Info);
                    // The mapped type needs a public parameterless constructor and must cast to
                    // PowerControlBase. If either fails, the exception is caught and the fallback
                    // is returned.
                    return (PowerControlBase)Activator.CreateInstance(AlgorithmMap[platform]);
                }
                else
                {
                    BgLoggingHelper.Log($"Platform: {platform} does not defined -> Running v1", LoggingLevel.Info);
                    return new AdaptivePowerControl();
                }
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"Get algorithm version error: {e}", LoggingLevel.Warn);
                return new AdaptivePowerControl();
            }
        }
    }
}
