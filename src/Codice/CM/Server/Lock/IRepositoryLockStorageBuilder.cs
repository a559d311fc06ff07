/*
 * Declares a builder of an IRepositoryLockStorage for a given organization and repository id.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    public interface IRepositoryLockStorageBuilder
    {
        IRepositoryLockStorage Build(uint orgId, RepId repId);
    }
}
