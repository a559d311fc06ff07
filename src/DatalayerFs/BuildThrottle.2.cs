/*
 * Builds a named throttle from a configured limit and logs it.
 */
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs
{
    internal static class BuildThrottle
    {
        internal static Throttle Build(int value, string name)
        {
            // Zero or negative limits, e.g. 0 or -5, give null.
            if (value <= 0)
            {
                return null;
            }

            mLog.DebugFormat("Throttle ({0}) initialized with {1}", name, value);

            return new Throttle(value);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
