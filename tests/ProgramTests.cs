/*
 * Runs Program.Main on a background thread and drives it through standard input. JSON lines change
 * the mode or settings, and words such as help, suspend, resume, reset and stop control the loop.
 * The tests wait on log lines, the MSR PL1 field, the BIOS stores and the storage file. Dispose
 * sends stop to any program that is still running.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

using MIRIVO.Bg.PerformanceControl.Model.Struct;
using MIRIVO.Cross.PerformanceControl;
using MsrAccess;

namespace MIRIVO.Bg.PerformanceControl.Tests
{
    public class ProgramTests : DeviceTest
    {
        [Fact]
        public void StartRunsThePlatformsLoopAndTunesPL1UntilStop()
        {
            Set("msr", "0x610", "0x80F0"); // 30 W

            RunProgram();
            WaitFor(() => Log.Contains("Running Algorithm_V1"));

            Assert.Contains("Platform: Cherry", Log);
            // PL1 is already 35 by the time the run line appears, up from the 30 W written above.
            Assert.Equal(35m, MsrPL1);
            WaitFor(() => Log.Contains("CpuPL1 = 35.000, CpuPower = 40"));
            StopProgram();
            Assert.Contains("PowerControlBase.Stop", Log);
        }

        [Fact]
        public void ModeLineSwitchesModeKeepsPL1AndTheRestartUsesTheSavedMode()
        {
            RunProgram();
            WaitFor(() => Log.Contains("Running Algorithm_V1"));
            WaitFor(() => Bios(33)[1] == 1 && Stored()?.Default.PL1 == 35m); // Default: PPABOnOnly, its PL1 saved

            // The Default PL1 of 99 in this line is not taken: the stored Default PL1 stays 35, as
            // the check below shows.
            Send("{\"Mode\":\"Cool\",\"Default\":{\"PL1\":99},\"Cool\":{\"IsAuto\":false,\"SliderValue\":2}}");
            WaitFor(() => Log.Contains("SetSkinTemperature->44"));
            WaitFor(() => Stored() is var stored && stored?.Mode == PerformanceMode.Cool
                && stored.Cool.SliderValue == 2 && stored.Default.PL1 == 35m);
            // Cool slider 2 reaches the BIOS fan mode as the bytes 255 and 2.
            Assert.Equal(new byte[] { 255, 2 }, Bios(0x1A));
            WaitFor(() => Bios(33)[1] == 0 && Bios(33)[2] == 1); // Cool: TGPandPPABOff
            WaitFor(() => Stored()?.Cool.PL1 == 35m);
            StopProgram();

            // This is written straight to the register after stop, so the restart has to bring PL1
            // back to the 35 saved for Cool instead of keeping 20.
            MsrDriver.Write(0x610, 0x80A0); // 20 W after the restart
            RunProgram();
            // A second SetSkinTemperature line shows that the restart applied the saved Cool mode
            // again.
            WaitFor(() => Log.Contains("Running Algorithm_V1") && Count("SetSkinTemperature->44") == 2);
            Assert.Equal(35m, MsrPL1);
            Assert.Equal(44, PowerContext.Settings.IrSensorThreshold);
        }

        [Fact]
        public void SliderValueOutsideTheOptionsIsLoggedAndTheProgramGoesOn()
        {
            RunProgram();
            WaitFor(() => Log.Contains("Running Algorithm_V1"));

            // Slider 9 lies outside the options: the error is logged and the following commands
            // are still read.
            Send("{\"Mode\":\"Default\",\"Default\":{\"SliderValue\":9}}");
            WaitFor(() => Log.Contains("SetPerformanceControlMode error"));
            Send("help");
            WaitFor(() => Log.Contains("Commands: a JSON line"));
            Send("{ not json");
            WaitFor(() => Log.Contains("Command '{ not json' error"));
            int passes = Count("CpuPL1 =");
            // A new pass line after the bad commands shows the loop kept running.
            WaitFor(() => Count("CpuPL1 =") > passes);
        }

        [Fact]
        public void SuspendHoldsTheLoopResumeReappliesAndResetReseedsTheEwma()
        {
            Board("8B30"); // Emmett: V3 on WMI
            RunProgram();
            WaitFor(() => Log.Contains("Running Algorithm_V3"));

            Send("suspend");
            WaitFor(() => Log.Contains("PowerControlBase.Suspend"));
            // The pause lets a pass that is already under way finish, and the counts either side
            // of the second pause must then match.
            System.Threading.Thread.Sleep(1500);
            int passes = Count("CpuPL1 =");
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(passes, Count("CpuPL1 ="));

            Send("resume");
            // Resume logs the PL1 it reapplies, 25 on this board.
            WaitFor(() => Log.Contains("PowerControlBase.Resume currentPL1 = 25"));
            WaitFor(() => Count("Change to") == 2 && Count("CpuPL1 =") > passes);

            ((JObject)Device["wmi"]["Win32_PerfFormattedData_Counters_ThermalZoneInformation"])["HighPrecisionTemperature"] = 3331;
            WriteDevice();
            // Reset reseeds the EWMA from the thermal zone, whose 3331 tenths of a kelvin make 60
            // C.
            Send("reset");
            WaitFor(() => Log.Contains("=== Reset EWMA -> 60 ==="));
        }
    }
}
