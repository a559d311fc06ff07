/*
 * Groups four conditions over secured path rows: exact id, an id predicate, a timestamp predicate
 * and owner membership. The first three each test one field of the row directly. The owner
 * condition has a private constructor and is created only through Build, which resolves owner
 * names to ids before any row is tested.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

using Codice.CM.Common;

namespace DatalayerFs.FindConditions
{
    internal class FindBySecuredPathId : IFindCondition<SecuredPathRow>
    {
        internal FindBySecuredPathId(int securedPathId)
        {
            mTargetId = securedPathId;
        }

        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            return current.Id == mTargetId;
        }

        int mTargetId;
    }

    /// <summary>
    /// Accepts any test on the id, such as a range check id &gt; 100, where FindBySecuredPathId
    /// allows only equality.
    /// </summary>
    internal class FindBySecuredPathIdCondition : IFindCondition<SecuredPathRow>
    {
        internal FindBySecuredPathIdCondition(Func<int, bool> idCondition)
        {
            mIdCondition = idCondition;
        }

        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            return mIdCondition(current.Id);
        }

        Func<int, bool> mIdCondition;
    }

    /// <summary>
    /// The predicate receives the row's Timestamp as a raw long, so any date bound must already be
    /// expressed in that same unit.
    /// </summary>
    internal class FindBySecuredPathDateCondition : IFindCondition<SecuredPathRow>
    {
        internal FindBySecuredPathDateCondition(Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            return mDateCondition(current.Timestamp);
        }

        Func<long, bool> mDateCondition;
    }

    internal class FindBySecuredPathOwner : IFindCondition<SecuredPathRow>
    {
        FindBySecuredPathOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        /// <summary>
        /// Resolves the matching owner names to seid ids once for this organization and repository,
        /// so each Matches call is just a set lookup on OwnerId.
        /// </summary>
        internal static IFindCondition<SecuredPathRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            return new FindBySecuredPathOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        HashSet<int> mOwnerIds;
    }
}
