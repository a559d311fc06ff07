/*
 * Forwards the group-exclusion check to the global ServerConf, so that SamlProvider can take it
 * through IServerConfWrapper.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Saml
{
    public class ServerConfWrapper : IServerConfWrapper
    {
        public bool HasToExcludeGroupsFromMainWorkingMode()
        {
            return ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode();
        }
    }
}
