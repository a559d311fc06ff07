using System.Collections.Generic;

namespace WebAdmin.Monitor.Models
{
    /// <summary>
    /// One performance counter: its name and the values it reported when the page was built.
    /// </summary>
    public class PerformanceCounter
    {
        public string Name { get; set; }
        public Dictionary<string, object> Values { get; set; }
    }
}
