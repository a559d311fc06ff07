/*
 * Resolves a repository spec to its repository info.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public interface IRepositorySpecResolver
    {
        RepositoryInfo GetRepInfo(RepositorySpec serverSpec);
    }
}
