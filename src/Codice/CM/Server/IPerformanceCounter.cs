using System.Collections.Generic;

namespace Codice.CM.Server
{
    /// <summary>
    /// A counter registered in PerformanceCounters under a name.
    /// </summary>
    public interface IPerformanceCounter
    {
        void Clean();
        Dictionary<string, object> GetValues();
        string Print();
    }
}
