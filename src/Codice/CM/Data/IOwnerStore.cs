/*
 * Sets owners at the same three levels that IOwnerQuery reads, each call returning a long.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IOwnerStore
    {
        long SetRepositoryServerOwner(uint orgId, SEID owner);
        long SetRepositoryOwner(uint orgId, RepId repId, SEID owner);
        long SetRepObjectOwner(uint orgId, RepId repId, long objId, SEID owner);
    }
}
