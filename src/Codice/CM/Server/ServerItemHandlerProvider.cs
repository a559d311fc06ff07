/*
 * Supplies the item handler for a named server by asking the service locator for "ItemHandler",
 * either locally or remotely.
 */
using Codice.CM.Interfaces;
using Codice.Client.Commands;

namespace Codice.CM.Server
{
    internal class ServerItemHandlerProvider : IItemHandlerProvider
    {
        IItemHandler IItemHandlerProvider.GetItemHandler(string server)
        {
            return ServiceLocator.GetServiceLocallyOrRemotely<IItemHandler>(server, "ItemHandler", ServiceGarage.Get());
        }
    }
}
