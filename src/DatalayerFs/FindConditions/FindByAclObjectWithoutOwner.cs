/*
 * Holds no state: it accepts an ACL object row exactly when OwnerId is -1. The constructor takes
 * no arguments, and every instance behaves the same.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Objects whose owner is not set (-1).
    /// </summary>
    internal class FindByAclObjectWithoutOwner : IFindCondition<AclObjectRow>
    {
        internal FindByAclObjectWithoutOwner()
        {
        }

        bool IFindCondition<AclObjectRow>.Matches(ref AclObjectRow current)
        {
            return current.OwnerId == -1;
        }

    }
}
