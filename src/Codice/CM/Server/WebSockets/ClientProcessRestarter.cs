/*
 * Forwards keep-running requests for plugs and mergebot clients to DevOps services that are
 * attached after construction through the two setters. Each Try method does nothing while its
 * service is unset, so calls made before setup are dropped rather than failing.
 */
using System.Collections.Generic;

using Codice.CM.Server.Devops;

namespace Codice.CM.Server.WebSockets
{
    internal class ClientProcessRestarter
    {
        internal void SetDevopsMergebotService(
            IDevopsMergebotService devopsMergebotService)
        {
            mDevopsMergebotService = devopsMergebotService;
        }

        internal void SetDevopsPlugService(
            IDevopsPlugService devopsPlugService)
        {
            mDevopsPlugService = devopsPlugService;
        }

        internal void TryEnsurePlugIsStillRunning(string plugName)
        {
            if (mDevopsPlugService == null)
                return;

            mDevopsPlugService.EnsurePlugIsStillRunning(0, plugName);

        }

        internal void TryEnsureClientsAreStillRunning(List<TriggersRegistry.Trigger> clients)
        {
            if (mDevopsMergebotService == null)
                return;

            // Each trigger's Name is sent in turn; an empty list makes no calls.
            foreach (TriggersRegistry.Trigger client in clients)
                mDevopsMergebotService.EnsureMergebotIsStillRunning(0, client.Name);
        }

        internal void TryEnsureClientIsStillRunning(string clientName)
        {
            if (mDevopsMergebotService == null)
                return;

            mDevopsMergebotService.EnsureMergebotIsStillRunning(0, clientName);
        }

        /// <summary>
        /// Marked volatile so that a service set on one thread is seen by Try calls running on
        /// other threads.
        /// </summary>
        private volatile IDevopsMergebotService mDevopsMergebotService;
        private volatile IDevopsPlugService mDevopsPlugService;
    }
}
