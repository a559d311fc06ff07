/*
 * Returns a secured item id for an item, an optional branch and a tag, creating one when needed.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISecuredItemStore
    {
        long GetIdOrCreateSecuredItem(
            uint orgId, RepId repId, long itemId, long? brId, string tag, long aclId, SEID owner);
    }
}
