/*
 * Holds one shared instance, built once by the static field and reached through GetInstance, since
 * the private constructor allows no other; publishing an event here only writes its name to the
 * log at Info level.
 */
using MIRIVO.Cross.Logging;

namespace MIRIVO.Cross.CommonLib
{
    /// <summary>
    /// One instance that the modules publish their events to.
    /// </summary>
    public class CrossModulesObserver
    {
        public enum CrossModulesObserverEvent
        {
            XtuServiceBreakDown,
            PerformanceControl_ScanRpcServer,
        }

        private static readonly CrossModulesObserver _instance = new CrossModulesObserver();

        private CrossModulesObserver()
        {
        }

        public static CrossModulesObserver GetInstance()
        {
            return _instance;
        }

        public void Publish(CrossModulesObserverEvent observerEvent)
        {
            BgLoggingHelper.Log($"CrossModulesObserver.Publish: {observerEvent}", LoggingLevel.Info);
        }
    }
}
