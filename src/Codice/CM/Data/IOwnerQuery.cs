/*
 * Looks up the owner SEID at three levels: the repository server, one repository, or one object in
 * a repository.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IOwnerQuery
    {
        SEID GetRepositoryOwner(uint orgId, RepId repId);
        SEID GetRepObjectOwner(uint orgId, RepId repId, long objId);
        SEID GetRepositoryServerOwner(uint orgId);
    }
}
