/*
 * Holds the fan mode, a struct pairing a performance mode with a fan mode, a high/low status and
 * the GPU states.
 */
using System;

namespace MIRIVO.Bg.PerformanceControl.Model.Enum
{
    public enum MaxFanMode
    {
        Off = 0,
        On = 1,
    }

    public struct PerformanceControlSettings
    {
        public MIRIVO.Cross.PerformanceControl.PerformanceMode Mode;

        public MaxFanMode MaxFan;
    };

    public enum EwmaStatus
    {
        High,
        Low
    }

    public enum GpuStatus
    {
        TGPandPPABOff = 0,
        TGPOnOnly = 1,
        PPABOnOnly = 2,
        GpuLock = 3,
        /// <summary>
        /// The members without numbers continue from GpuLock, so Default is 4, CurrentSettings is
        /// 5, Idle is 6 and TGPandPPABOn is 7.
        /// </summary>
        Default,
        CurrentSettings,
        Idle,
        TGPandPPABOn,
    }
}
