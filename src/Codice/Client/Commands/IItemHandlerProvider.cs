/*
 * Returns an IItemHandler for a server given by its string name.
 */
using Codice.CM.Interfaces;

namespace Codice.Client.Commands
{
    public interface IItemHandlerProvider
    {
        IItemHandler GetItemHandler(string server);
    }
}
