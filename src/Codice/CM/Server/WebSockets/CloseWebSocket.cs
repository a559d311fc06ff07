/*
 * Cleans up after a closed connection with a given id in one organization. The id is first removed
 * from the plug registry and, if no plug matched, from the trigger registry. Whichever registry
 * held it is then named to the restarter, if one was given, to make sure that process is still
 * running.
 */
using Microsoft.AspNetCore.Http;

using WebSocketSharp;
using WebSocketSharp.Server;

namespace Codice.CM.Server.WebSockets
{
    internal static class CloseWebSocket
    {
        internal static void Close(
            uint orgId,
            string id,
            TriggersRegistry triggersRegistry,
            PlugsRegistryPerOrganization plugsRegistryPerOrganization,
            ClientProcessRestarter processRestarter)
        {
            string plugName;
            if (plugsRegistryPerOrganization.TryUnregisterPlug(orgId, id, out plugName))
            {
                // A null restarter skips the check. Once a plug matches, the trigger registry is
                // not consulted.
                if (processRestarter != null)
                    processRestarter.TryEnsurePlugIsStillRunning(plugName);
                return;
            }

            string triggerName;
            if (!triggersRegistry.TryUnregisterTrigger(id, out triggerName))
                return;

            if (processRestarter == null)
                return;

            processRestarter.TryEnsureClientIsStillRunning(triggerName);
        }
    }
}
