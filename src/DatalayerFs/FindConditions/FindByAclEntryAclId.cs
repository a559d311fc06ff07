/*
 * Keeps one fixed ACL id and accepts an entry row only when its AclId equals it exactly. The row
 * is passed by ref, and only that field is read.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Entries of one ACL.
    /// </summary>
    internal class FindByAclEntryAclId : IFindCondition<AclEntryRow>
    {
        internal FindByAclEntryAclId(int value)
        {
            mValue = value;
        }

        bool IFindCondition<AclEntryRow>.Matches(ref AclEntryRow current)
        {
            return current.AclId == mValue;
        }

        readonly int mValue;
    }
}
