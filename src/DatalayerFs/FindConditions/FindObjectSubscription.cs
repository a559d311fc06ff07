/*
 * Defines the match rules used when scanning object subscription, subscription and workspace share
 * rows. Each class captures its targets once at construction, and its Matches tests one row by
 * reference against them, returning true only when every captured field is equal. Conditions by
 * object compare type and id, with an optional user; subscription conditions test a single user or
 * a set of users; workspace share conditions test a user, a repository or a set of repositories,
 * or both.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Workspaces;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the one subscription a given user holds on a given object, comparing type, id and
    /// user together.
    /// </summary>
    internal class FindObjectSubscription : IFindCondition<ObjectSubscriptionRow>
    {
        readonly byte mTargetObjectType;
        readonly int mTargetObjectId;
        readonly int mTargetUserId;

        internal FindObjectSubscription(
            ObjectType objectType,
            long objectId,
            int userId)
        {
            // Type and id are narrowed once here, so each Matches call compares without
            // converting.
            mTargetObjectType = (byte)objectType;
            mTargetObjectId = (int)objectId;
            mTargetUserId = userId;
        }

        bool IFindCondition<ObjectSubscriptionRow>.Matches(ref ObjectSubscriptionRow current)
        {
            return current.ObjectType == mTargetObjectType &&
                   current.ObjectId == mTargetObjectId &&
                   current.UserId == mTargetUserId;
        }
    }

    /// <summary>
    /// Same as FindObjectSubscription without the user, so it matches every user's subscription to
    /// the object.
    /// </summary>
    internal class FindObjectSubscriptionByObjectId : IFindCondition<ObjectSubscriptionRow>
    {
        readonly byte mTargetObjectType;
        readonly int mTargetObjectId;

        internal FindObjectSubscriptionByObjectId(
            ObjectType objectType,
            long objectId)
        {
            mTargetObjectType = (byte)objectType;
            mTargetObjectId = (int)objectId;
        }

        bool IFindCondition<ObjectSubscriptionRow>.Matches(ref ObjectSubscriptionRow current)
        {
            return current.ObjectType == mTargetObjectType &&
                   current.ObjectId == mTargetObjectId;
        }
    }

    internal class FindSubscription : IFindCondition<SubscriptionRow>
    {
        readonly int mTargetUserId;

        internal FindSubscription(int userId)
        {
            mTargetUserId = userId;
        }

        bool IFindCondition<SubscriptionRow>.Matches(ref SubscriptionRow current)
        {
            return current.UserId == mTargetUserId;
        }
    }

    /// <summary>
    /// Matches rows owned by any of the given users.
    /// </summary>
    internal class FindNotificationSubscriptions : IFindCondition<SubscriptionRow>
    {
        readonly HashSet<int> mTargetUserIds;

        internal FindNotificationSubscriptions(ICollection<int> userIds)
        {
            // Copies the ids into a set, so duplicates collapse, lookups are hash-based and later
            // changes to the caller's collection do not affect matching.
            mTargetUserIds = new HashSet<int>(userIds);
        }

        bool IFindCondition<SubscriptionRow>.Matches(ref SubscriptionRow current)
        {
            return mTargetUserIds.Contains(current.UserId);
        }
    }

    internal class FindWorkspaceShareByUser : IFindCondition<WorkspaceShareRow>
    {
        readonly int mUserId;

        internal FindWorkspaceShareByUser(int userId)
        {
            mUserId = userId;
        }

        bool IFindCondition<WorkspaceShareRow>.Matches(ref WorkspaceShareRow current)
        {
            return current.UserId == mUserId;
        }
    }

    internal class FindWorkspaceShareByRepIds : IFindCondition<WorkspaceShareRow>
    {
        readonly HashSet<RepId> mRepIds;

        /// <summary>
        /// Keeps a reference to the caller's set rather than a copy, so changing that set
        /// afterwards changes which rows match.
        /// </summary>
        internal FindWorkspaceShareByRepIds(HashSet<RepId> repIds)
        {
            mRepIds = repIds;
        }

        bool IFindCondition<WorkspaceShareRow>.Matches(ref WorkspaceShareRow current)
        {
            // Rebuilds a RepId from the row's two stored parts so it can be looked up in the set.
            return mRepIds.Contains(new RepId(current.RepId, current.RepDeprecatedModuleId));
        }
    }

    internal class FindWorkspaceShareByUserAndRepId : IFindCondition<WorkspaceShareRow>
    {
        readonly int mUserId;
        readonly RepId mRepId;

        internal FindWorkspaceShareByUserAndRepId(int userId, RepId repId)
        {
            mUserId = userId;
            mRepId = repId;
        }

        /// <summary>
        /// A share matches only when the user and both parts of the repository id are equal.
        /// </summary>
        bool IFindCondition<WorkspaceShareRow>.Matches(ref WorkspaceShareRow current)
        {
            return current.UserId == mUserId &&
                   current.RepId == mRepId.Id &&
                   current.RepDeprecatedModuleId == mRepId.DeprecatedModuleId;
        }
    }

    internal class FindWorkspaceShareByRepId : IFindCondition<WorkspaceShareRow>
    {
        readonly RepId mRepId;

        internal FindWorkspaceShareByRepId(RepId repId)
        {
            mRepId = repId;
        }

        /// <summary>
        /// Both parts of the repository id must be equal.
        /// </summary>
        bool IFindCondition<WorkspaceShareRow>.Matches(ref WorkspaceShareRow current)
        {
            return current.RepId == mRepId.Id &&
                   current.RepDeprecatedModuleId == mRepId.DeprecatedModuleId;
        }
    }
}
