/*
 * Pairs a repository id with the bytes its database uses.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Usage
{
    public class RepositoryDbSize
    {
        public RepId RepositoryId;
        public ulong UsedSizeInB;
    }
}
