using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// ACLs created by one object (-1: the repository and the repository server).
    /// </summary>
    internal class FindByAclCreatorId : IFindCondition<AclRow>
    {
        internal FindByAclCreatorId(int value)
        {
            mValue = value;
        }

        bool IFindCondition<AclRow>.Matches(ref AclRow current)
        {
            return current.CreatorId == mValue;
        }

        readonly int mValue;
    }
}
