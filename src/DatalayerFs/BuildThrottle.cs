/*
 * Creates a Throttle for a positive limit and logs the given name and value.
 */
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs
{
    internal static class BuildThrottle
    {
        internal static Throttle Build(int value, string name)
        {
            // Zero or negative values yield null instead of a Throttle.
            if (value <= 0)
                return null;

            mLog.DebugFormat("Throttle ({0}) initialized with {1}", name, value);
            return new Throttle(value);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
