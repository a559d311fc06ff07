/*
 * Decides whether a process id from a read-only status file still points to a living server. The
 * current process counts, and -1 counts when more than one instance runs. Otherwise the id must
 * name an existing process with the same process name as the current one.
 */
using System.Diagnostics;

namespace Codice.CM.Server.ReadOnly
{
    internal class ServerProcessId
    {
        internal static bool BelongsToCurrentOrLivingServerProcess(
            int serverProcessId, Process currentProcess)
        {
            if (serverProcessId == currentProcess.Id)
                return true;

            if (serverProcessId == -1)
                return ServiceGarage.Get().GetRunningInstances() > 1;

            Process process;
            if (!TryGetProcessById(serverProcessId, out process))
                return false;

            return process.ProcessName == currentProcess.ProcessName;
        }

        /// <summary>
        /// Process.GetProcessById throws when no such process exists; the catch turns any failure
        /// into false.
        /// </summary>
        static bool TryGetProcessById(int id, out Process result)
        {
            try
            {
                result = Process.GetProcessById(id);
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }
    }
}
