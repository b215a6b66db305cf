// Stand-in for the battery status of Windows Forms' SystemInformation, which Mono does not
// implement on Linux: BatteryLifePercent (0 to 1) comes from "battery": { "lifePercent" } of the
// device file. Declared in the model's namespace, so that the model binds to it.
using Stubs;

namespace MIRIVO.Bg.PerformanceControl.Model
{
    public static class SystemInformation
    {
        public static BatteryStatus PowerStatus
        {
            get { return new BatteryStatus(); }
        }

        public class BatteryStatus
        {
            public float BatteryLifePercent
            {
                get { return (float?)DeviceFile.Get("battery", "lifePercent") ?? 1f; }
            }
        }
    }
}
