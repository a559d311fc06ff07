/*
 * Deletes a shelve by running the server item handler's changeset deletion inside an authenticated
 * call. The shelve id is negated before it reaches the handler. The handler is looked up by name
 * from the service garage on each deletion and is not cached.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;

using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WebApi.Controllers
{
    internal static class ShelvesControl
    {
        internal static void Delete(
            RepId repId,
            int shelveId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            AuthenticatedCall.Run(
                seid,
                methodCall,
                () =>
                {
                    // The id is negated before being passed to the changeset deletion, so shelve 5
                    // is passed as -5.
                    return GetItemHandler().DeleteChangeset(
                        0,
                        repId,
                        -shelveId,
                        Constants.IMPLICIT_TRANSACTION,
                        seid,
                        CmEnvironment.MachineName);
                });
        }

        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                 "ItemHandler");
        }
    }
}
