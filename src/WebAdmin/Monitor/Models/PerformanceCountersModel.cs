using System.Collections.Generic;

namespace WebAdmin.Monitor.Models
{
    /// <summary>
    /// A snapshot of every performance counter the server lists.
    /// </summary>
    public class PerformanceCountersModel
    {
        public List<PerformanceCounter> AvailablePerformanceCounters { get; set; }
    }
}
