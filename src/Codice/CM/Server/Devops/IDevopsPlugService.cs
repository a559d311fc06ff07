using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Manages all devops plugs in an Organization
    /// </summary>
    public interface IDevopsPlugService
    {
        void StartPlug(uint orgId, string plugName);
        void StopPlug(uint orgId, string plugName);
        void EnsurePlugIsStillRunning(uint orgId, string plugName);
        List<string> GetRunningPlugs(uint orgId);
        /// <summary>
        /// Stops the whole service rather than one plug; StopPlug handles a single plug.
        /// </summary>
        void StopService();
    }
}
