/*
 * Carries one secured item's data as readonly fields set once by the constructor. These are its
 * id, item id, optional branch id, tag, ACL id, owner SEID and a UTC timestamp.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data.Security
{
    public class SecuredItemInfo
    {
        public readonly long Id;
        public readonly long ItemId;
        public readonly Nullable<long> AffectedBranchId;
        public readonly string Tag;
        public readonly long AclId;
        public readonly SEID Owner;
        public readonly DateTime UtcTimeStamp;

        public SecuredItemInfo(
            long id,
            long itemId,
            Nullable<long> affectedBranchId,
            string tag,
            long aclId,
            SEID owner,
            DateTime utcTimeStamp)
        {
            Id = id;
            ItemId = itemId;
            AffectedBranchId = affectedBranchId;
            Tag = tag;
            AclId = aclId;
            Owner = owner;
            UtcTimeStamp = utcTimeStamp;
        }
    }
}
