/*
 * Resolves a branch handler for a server by asking ServiceLocator for the "BranchHandler" service,
 * locally or remotely, with the shared ServiceGarage.
 */
using Codice.CM.Interfaces;
using Codice.Utils;
using Codice.Client.Common;

namespace Codice.CM.Server
{
    internal class ServerBranchHandlerProvider : IBranchHandlerProvider
    {
        IBranchHandler IBranchHandlerProvider.GetBranchHandler(string server)
        {
            return ServiceLocator.GetServiceLocallyOrRemotely<IBranchHandler>(server,
                "BranchHandler", ServiceGarage.Get());
        }
    }
}
