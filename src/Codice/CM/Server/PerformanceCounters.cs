/*
 * A process-wide registry of named performance counters, created lazily on the first Get.
 */
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public class PerformanceCounters
    {
        public static PerformanceCounters Get()
        {
            if (mInstance == null)
                mInstance = new PerformanceCounters();

            return mInstance;
        }

        /// <summary>
        /// The first counter registered under a name wins; later registrations under that name are
        /// ignored.
        /// </summary>
        public void Register(string name, IPerformanceCounter counter)
        {
            if (mCounters.ContainsKey(name))
                return;

            mCounters.Add(name, counter);
        }

        public IPerformanceCounter Find(string name)
        {
            // Returns null for unknown names.
            if (!mCounters.ContainsKey(name))
                return null;

            return mCounters[name];
        }

        /// <summary>
        /// Returns a new list of the names, so callers can change it without affecting the
        /// registry.
        /// </summary>
        public List<string> List()
        {
            List<string> list = new List<string>();

            foreach (string key in mCounters.Keys)
            {
                list.Add(key);
            }

            return list;
        }

        Dictionary<string, IPerformanceCounter> mCounters = new Dictionary<string, IPerformanceCounter>();

        static PerformanceCounters mInstance;
    }
}
