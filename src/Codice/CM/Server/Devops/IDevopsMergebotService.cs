/*
 * Declares mergebot control keyed by organization id and mergebot name: start, stop, a
 * still-running check, listing running ones and a repository rename. StopService takes no
 * organization, and only StartMergebot also takes the organization name.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Manages all devops mergebots in an Organization
    /// </summary>
    public interface IDevopsMergebotService
    {
        void StartMergebot(uint orgId, string orgName, string name);
        void StopMergebot(uint orgId, string name);
        void EnsureMergebotIsStillRunning(uint orgId, string name);
        List<string> GetRunningMergebots(uint orgId);
        void StopService();
        void UpdateRepositoryName(uint orgId, string oldName, string newName);
    }
}
