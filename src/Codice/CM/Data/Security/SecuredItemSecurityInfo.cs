/*
 * Readonly struct grouping three long identifiers, Id, ItemId and AclId. Each field is fixed at
 * construction and cannot change afterwards.
 */
namespace Codice.CM.Data.Security
{
    public struct SecuredItemSecurityInfo
    {
        public readonly long Id;
        public readonly long ItemId;
        public readonly long AclId;

        public SecuredItemSecurityInfo(
            long id, long itemId, long aclId)
        {
            Id = id;
            ItemId = itemId;
            AclId = aclId;
        }
    }
}
