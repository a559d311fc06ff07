/*
 * Builds the list of server performance counters for the monitor page. It takes the counter names,
 * looks each one up by name and stores its current values, keeping the order of the name list.
 */
using Codice.CM.Server;

using WebAdmin.Monitor.Models;

namespace WebAdmin.Monitor.Controllers.PerformanceCounters
{
    public static class PerformanceCountersModelBuilder
    {
        internal static PerformanceCountersModel Build()
        {
            PerformanceCountersModel result = new PerformanceCountersModel();
            result.AvailablePerformanceCounters = new System.Collections.Generic.List<PerformanceCounter>();

            System.Collections.Generic.List<string> pcounters = Codice.CM.Server.PerformanceCounters.Get().List();

            foreach (string name in pcounters)
            {
                PerformanceCounter pc = new PerformanceCounter();

                pc.Name = name;
                // Values are read one counter at a time, so counters later in the list are sampled
                // slightly later.
                IPerformanceCounter serverPC = Codice.CM.Server.PerformanceCounters.Get().Find(name);
                pc.Values = serverPC.GetValues();

                result.AvailablePerformanceCounters.Add(pc);
            }
            
            return result;
        }
    }
}
