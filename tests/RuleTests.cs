/*
 * Checks single rules in isolation. Probe subclasses the V3 algorithm to reach its protected EWMA,
 * fan and GPU scenario members, and two tests call the MSR and WMI CPU backends straight against
 * the device file. The constructor loads the Emmett Default settings before each test, and a test
 * may overwrite settings such as the lambdas afterwards. The last test starts a board missing from
 * the platform map to see the fallback.
 */
using System.Threading;
using Xunit;

using MIRIVO.Bg.PerformanceControl.Model;
using MIRIVO.Bg.PerformanceControl.Model.CpuInfo;
using MIRIVO.Bg.PerformanceControl.Model.Enum;
using MIRIVO.Bg.PerformanceControl.Model.Struct;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.PerformanceControl;
using MsrAccess;

namespace MIRIVO.Bg.PerformanceControl.Tests
{
    public class RuleTests : DeviceTest
    {
        private class Probe : AdaptivePowerControlV3
        {
            public double Ewma { get => EWMA_CPU_Temp; set => EWMA_CPU_Temp = value; }
            public int LastFanSpeed { set => _lastFanSpeed = value; }
            public bool IsGamingMode => isGamingMode;
            public int CpuFan() => CpuFanTuning();

            /// <summary>
            /// Runs a fresh context holding only the CPU temperature through the EWMA step, so only
            /// EWMA_CPU_Temp changes.
            /// </summary>
            public void Sample(double cpuTemp)
            {
                var context = new PowerContext { CpuTemp = cpuTemp };
                CalculateEWMA(ref context);
            }

            public void GpuScenario(PowerContext context) => DetermineGpuScenario(ref context);
        }

        public RuleTests()
        {
            PowerContext.InitSettings(Platform.Emmett, PerformanceMode.Default);
        }

        [Fact]
        public void EwmaRisesWithLamdaIncreaseAndFallsWithLamdaDecrease()
        {
            PowerContext.Settings.Lamda_Increase = 0.5;
            PowerContext.Settings.Lamda_Decrease = 0.2;
            var probe = new Probe { Ewma = 60 };

            probe.Sample(80);
            // The values fit ewma + lambda × (sample − ewma): on the rise, 60 + 0.5 × (80 − 60) =
            // 70.
            Assert.Equal(70, probe.Ewma, 6);
            probe.Sample(50);
            // On the fall, 70 + 0.2 × (50 − 70) = 66.
            Assert.Equal(66, probe.Ewma, 6);
        }

        [Fact]
        public void CpuFanLevelKeepsTheUpperBracketUntilBelowItsMidpoint()
        {
            var probe = new Probe(); // temperatures 45..85, levels 20..60

            Assert.Equal(20, Level(probe, 40, -1));
            Assert.Equal(60, Level(probe, 90, -1));
            // With no previous level (-1), 72 gets the plain level 40, while after 50 it keeps 50.
            // Only 68, on the other side of 70 between the two brackets, drops the level back to
            // 40.
            Assert.Equal(40, Level(probe, 72, -1));
            Assert.Equal(50, Level(probe, 72, 50));
            Assert.Equal(40, Level(probe, 68, 50));
        }

        private static int Level(Probe probe, double ewma, int lastFanSpeed)
        {
            probe.Ewma = ewma;
            probe.LastFanSpeed = lastFanSpeed;
            return probe.CpuFan();
        }

        [Fact]
        public void GamingModeNeedsAFullHeavyWindowAndEndsOnlyWhenNoSampleIsHeavy()
        {
            var probe = new Probe();
            var context = new PowerContext();

            Set("homeInfo", "gpuUsage", 90);
            // Nine heavy samples are one short of the ten-sample window.
            for (int i = 0; i < 9; i++) { probe.GpuScenario(context); }
            Assert.False(probe.IsGamingMode);
            probe.GpuScenario(context);
            Assert.True(probe.IsGamingMode);

            Set("homeInfo", "gpuUsage", 10);
            // Gaming mode holds while any heavy sample is still in the window, and only the tenth
            // light sample clears the last one.
            for (int i = 0; i < 9; i++) { probe.GpuScenario(context); }
            Assert.True(probe.IsGamingMode);
            probe.GpuScenario(context);
            Assert.False(probe.IsGamingMode);
        }

        [Fact]
        public void MsrBackendDecodesTheRegistersAndTunesOnlyThePL1Field()
        {
            var msr = new CpuInfoFunctionsMSR();
            Assert.True(msr.SanityCheck());
            Assert.Equal(35m, msr.GetCpuPL1());
            Assert.Equal(80m, msr.GetCpuTemperature());
            Assert.False(msr.GetCpuThrottling());
            Thread.Sleep(500);
            // The sleep gives the power reading time between samples, so it is checked as a range
            // around 40 rather than an exact value.
            Assert.InRange(msr.GetCpuPower(), 37m, 43m);

            msr.TunePL1(42.5m);
            Assert.Equal(42.5m, msr.GetCpuPL1());
            // Only the low 15 bits change: 42.5 W × 8 = 340, and bit 15 (0x8000) of the register
            // is kept.
            Assert.Equal(0x8000UL | 340, MsrDriver.Read(0x610));

            Set("msr", "0x1B1", "0x140001");
            Assert.True(msr.GetCpuThrottling());
        }

        [Fact]
        public void WmiBackendConvertsUnitsAndTunesPL1ThroughTheBios()
        {
            var wmi = new CpuInfoFunctionsWmi();
            Assert.True(wmi.SanityCheck());
            Assert.Equal(35m, wmi.GetCpuPL1());
            Assert.Equal(40m, wmi.GetCpuPower());
            Assert.InRange(wmi.GetCpuTemperature(), 79.9m, 80m);
            Assert.False(wmi.GetCpuThrottling());

            wmi.TunePL1(40);
            Assert.Equal(40m, wmi.GetCpuPL1());
            // The WMI backend sends PL1 to the BIOS as a single byte of command type 41.
            Assert.Equal(new byte[] { 40 }, Bios(41));
        }

        [Fact]
        public void PlatformMissingFromTheMapGetsV1AndWithoutABackendNoLoop()
        {
            // Product FFFF is missing from the platform map, so it falls back to Others and V1.
            Board("FFFF");
            PowerControlBase powerControl = Start();

            Assert.Equal(typeof(AdaptivePowerControl), powerControl.GetType());
            Assert.Contains("Platform: Others does not defined -> Running v1", Log);
            Assert.Contains("Using CpuInfoFunctionsDummy", Log);
            Thread.Sleep(300);
            // With the dummy backend the monitor thread never starts, so after 300 ms its entry
            // line is still absent.
            Assert.DoesNotContain("Enter MonitorThread()", Log);
        }
    }
}
