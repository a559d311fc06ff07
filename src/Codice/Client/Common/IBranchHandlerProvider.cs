/*
 * Returns an IBranchHandler for a server given by its string name.
 */
using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
    public interface IBranchHandlerProvider
    {
        IBranchHandler GetBranchHandler(string server);
    }
}
