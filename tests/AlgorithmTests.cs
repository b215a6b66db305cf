/*
 * Runs each adaptive power algorithm, V1 to V5, against the device file. A test edits sensor
 * values through Set, Board or ThermalZone, starts the board's algorithm with the fast loop of
 * Start, and then polls the MSR PL1 field, the BIOS byte stores and the captured log with WaitFor
 * until the expected state appears. Board only edits the in-memory copy, and Start writes the file
 * and reads the board product to choose the platform, so Board must come before Start. Calling
 * Start again stops the running loop first, and a storage string written then decides the mode of
 * the next loop.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;


namespace MIRIVO.Bg.PerformanceControl.Tests
{
    public class AlgorithmTests : DeviceTest
    {
        /// <summary>
        /// Rewrites the device file at once, so a running loop sees the new thermal zone value on
        /// its next read.
        /// </summary>
        private void ThermalZone(string property, int value)
        {
            ((JObject)Device["wmi"]["Win32_PerfFormattedData_Counters_ThermalZoneInformation"])[property] = value;
            WriteDevice();
        }

        [Fact]
        public void V1RaisesPL1StepByStepToTheUpperBoundAndSavesItForTheMode()
        {
            Set("msr", "packagePower", 60);
            Start();

            WaitFor(() => MsrPL1 == 40m);
            WaitFor(() => MsrPL1 == 45m);
            // 45 W is the upper bound, so after 1.5 s of a 10 ms loop PL1 must still be 45 and not
            // have climbed further.
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(45m, MsrPL1);
            // Stored returns null while the loop rewrites the storage file, hence the
            // null-conditional.
            WaitFor(() => Stored()?.Default.PL1 == 45m);
            // Bios(33) reads back what the last GPU status set (type 34) stored.
            Assert.Equal(new byte[] { 0, 1, 1, 0 }, Bios(33)); // Default: PPABOnOnly
        }

        [Fact]
        public void V1DecreasesPL1UnderThrottlingButNotBelowTheLowerBound()
        {
            Set("msr", "packagePower", 10);
            // 0x140001 is the 80 C value 0x140000 with bit 0 set, which the MSR backend reports as
            // throttling, so each pass lowers PL1 from 32 until it reaches the floor of 15.
            Set("msr", "0x1B1", "0x140001");
            Start();

            WaitFor(() => MsrPL1 == 32m);
            WaitFor(() => MsrPL1 == 15m);
            System.Threading.Thread.Sleep(500);
            Assert.Equal(15m, MsrPL1);
        }

        [Fact]
        public void V1CutsPL1WhenTheSkinIsHotRestoresTheGpuWhenItCoolsAndLocksTheGpuFirstInQuiet()
        {
            // The value of BIOS type 35 serves as the skin (IR) reading, and 50 is hot enough to
            // cut PL1 to 30 and turn the TGP and PPAB off.
            Set("bios", "35", new JArray(50));
            Start();
            WaitFor(() => MsrPL1 == 30m);
            Assert.Equal(new byte[] { 0, 0, 1, 0 }, Bios(33)); // TGPandPPABOff

            Set("bios", "35", new JArray(30));
            WaitFor(() => Bios(33).SequenceEqual(new byte[] { 0, 1, 1, 0 })); // Default: PPABOnOnly again

            Set("bios", "35", new JArray(50));
            Set("msr", "packagePower", 10);
            // The restart in Quiet keeps the skin hot and the package power low, and the GPU is
            // locked while PL1 is still 25, before it drops to 20.
            Start(storage: "{\"Mode\":\"Quiet\"}");
            WaitFor(() => Bios(33)[2] == 2); // GpuLock
            Assert.Equal(25m, MsrPL1);
            WaitFor(() => MsrPL1 == 20m);
        }

        [Fact]
        public void V1CapsPL1InGamingModeAndOnBatteryDrain()
        {
            Set("homeInfo", "gpuUsage", 90);
            Start(storage: "{\"Mode\":\"Performance\"}");
            WaitFor(() => MsrPL1 == 35m); // NvidiaHeroMaxQPL1 once ten GPU samples are heavy
            // The capped PL1 is saved under the Performance mode, not under Default.
            WaitFor(() => Stored()?.Performance.PL1 == 35m);

            ((JObject)Device["wmi"]["Win32_VideoController"])["Name"] = "Intel(R) UHD Graphics";
            // The Intel controller name reaches the file only through the Start call below, which
            // rewrites it. With half the battery left and no Nvidia card, the battery drain cap
            // applies.
            Set("battery", "lifePercent", 0.5);
            Start(storage: "{\"Mode\":\"Default\"}");
            WaitFor(() => MsrPL1 == 34m); // the next PL1 40 is above NbBatteryDrainPL1 35
        }

        [Fact]
        public void V2IrOverheatPinsTheGpuTargetAndCutsPL1ThenReleaseRestoresTgp1At87()
        {
            // Board 8A11 maps to a platform that runs Algorithm_V2.
            Board("8A11");
            Set("bios", "35", new JArray(55));
            Start();
            WaitFor(() => Log.Contains("Running Algorithm_V2"));
            WaitFor(() => MsrPL1 == 30m);
            // The fourth byte, 75, is the GPU target pinned while the IR reading stays at 55.
            Assert.Equal(new byte[] { 0, 0, 1, 75 }, Bios(33));

            Set("bios", "35", new JArray(40));
            // At 40 the pin is released, and the fourth byte comes back as TGP1 87.
            WaitFor(() => Bios(33).SequenceEqual(new byte[] { 0, 0, 1, 87 }));
        }

        [Fact]
        public void V2RisingIrInThePL1BandCutsFiveWattsPerDegreeAtMostFifteen()
        {
            Board("8A11");
            // On the first pass the rise counts from 0, so 50 degrees at 5 W each is capped at 15
            // W, and 35 W less 15 gives 20.
            Set("bios", "35", new JArray(50));
            Start();
            WaitFor(() => MsrPL1 == 20m); // a rise of 50 from 0: 15 W

            Set("bios", "35", new JArray(51));
            WaitFor(() => MsrPL1 == 15m); // a rise of 1: 5 W
        }

        [Fact]
        public void V3SetsTheHighestOfTheCpuGpuAndIrFanLevelsOnChange()
        {
            Board("8B30");
            Start();
            WaitFor(() => Log.Contains("Running Algorithm_V3"));
            WaitFor(() => Bios(46).SequenceEqual(new byte[] { 45, 43 })); // EWMA 80 -> CPU 45 over GPU 25 and IR 15
            // Fan sets counted so far; the later check allows exactly one more set, so an
            // unchanged level must not be sent again.
            int sets = Count("SetFanLevel(): CPU");

            Set("homeInfo", "gpuTemperature", 90);
            WaitFor(() => Bios(46).SequenceEqual(new byte[] { 55, 53 }));
            System.Threading.Thread.Sleep(500);
            Assert.Equal(sets + 2, Count("SetFanLevel(): CPU")); // one set logs two lines
        }

        [Fact]
        public void V4IdlesAtTheLowestFanLevelThenFollowsTheTablesWhenHot()
        {
            Board("8A21");
            Set("bios", "35", new JArray(30));
            Set("msr", "0x1B1", "0x3C0000"); // 40 C
            Start();
            WaitFor(() => Log.Contains("Running Algorithm_V4"));
            // Matching the line break as well keeps 80 or 85, which also begin with 8, from
            // passing the check.
            WaitFor(() => Log.Contains("EWMA_CPU_Temp: 8\n") || Log.Contains("EWMA_CPU_Temp: 8\r"));
            WaitFor(() => Bios(46).SequenceEqual(new byte[] { 15, 13 }));
            // The idle pass holds the fans at the lowest level, 15 and 13, without entering the
            // non-idle branch.
            Assert.DoesNotContain("Not idle case", Log);

            Set("msr", "0x1B1", "0x140000"); // 80 C
            WaitFor(() => Log.Contains("=== Not idle case ==="));
            WaitFor(() => Bios(46)[0] > 15);
        }

        [Fact]
        public void V5SendsTheRpmOfTheBiosTableOrLevelMinusTwoWithoutIt()
        {
            Board("8A20");
            Start();
            WaitFor(() => Log.Contains("Running Algorithm_V5"));
            WaitFor(() => Bios(46).SequenceEqual(new byte[] { 45, 48 }));
            Assert.Equal(new byte[] { 255, 1 }, Bios(0x1A)); // fan mode of slider 0 on MSR

            // Type 47 supplies the BIOS fan table, and with it and a 90 C GPU the restart sends 55
            // and 53.
            Set("bios", "47", new JArray(2, 15, 30, 20, 33));
            Set("homeInfo", "gpuTemperature", 90);
            Start();
            WaitFor(() => Bios(46).SequenceEqual(new byte[] { 55, 53 }));
        }
    }
}
