/*
 * Filters changeset rows for a find query. Some classes test each ChangesetRow directly in
 * Matches, by id, state, comment or owner. The static Build helpers first query attribute,
 * replication log, replication source or user-name data for a set of ids, and then wrap that set
 * in a row condition. Those lookups run once, when Build is called, rather than once per row.
 * FindByNotInHiddenBranch.Build can return null instead of a condition.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches a row only when its ChangesetId equals the given id and its State is Complete. A row
    /// with that id in any other state, such as SoftDeleted, is rejected.
    /// </summary>
    public class FindByCompleteChangesetId : IFindCondition<ChangesetRow>
    {
        public FindByCompleteChangesetId(int id)
        {
            mTargetCsetId = id;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return current.ChangesetId == mTargetCsetId && current.State == (byte)ChangesetRow.ChangesetState.Complete;
        }

        int mTargetCsetId;
    }

    /// <summary>
    /// Matches any row whose ChangesetId is in the set, whatever its State. An empty set matches
    /// nothing. The set is kept by reference, so later changes the caller makes to it affect later
    /// matches.
    /// </summary>
    internal class FindByChangesetIdsAnyState : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetIdsAnyState(HashSet<int> ids)
        {
            mTargetCsetIds = ids;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return mTargetCsetIds.Contains(current.ChangesetId);
        }

        HashSet<int> mTargetCsetIds;
    }

    internal partial class FindByChangesetGuid : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetGuid(Guid guid)
        {
            // The guid is kept as the 16-byte array that Guid.ToByteArray returns, not as a Guid
            // value.
            mTargetGuid = guid.ToByteArray();
        }

        byte[] mTargetGuid;
    }

    /// <summary>
    /// Has no state. It matches every row whose State is SoftDeleted, whatever its id.
    /// </summary>
    internal class FindSoftDeletedChangesets : IFindCondition<ChangesetRow>
    {
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return current.State == (byte)ChangesetRow.ChangesetState.SoftDeleted;
        }
    }

    internal static class FindByChangesetAttributeType
    {
        /// <summary>
        /// Collects ids of objects carrying an attribute whose id passes attIdCondition, then turns
        /// them into a changeset id condition. The predicate is evaluated here, not per row.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> attIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> changesetIds = AttributeRealizationQuery.FindObjectIdsWithAttribute(
                orgId, repId, attIdCondition, storageFiles);
            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal static class FindByChangesetAttributeValue
    {
        /// <summary>
        /// Same pattern as the attribute-type builder, but the predicate tests attribute values as
        /// strings.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> changesetIds = AttributeRealizationQuery.FindObjectIdsWithAttributeValue(
                orgId, repId, attValueCondition, storageFiles);
            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal static class FindByNotInHiddenBranch
    {
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            // Looks up the hidden-branch attribute through its fixed internal guid. A result of -1
            // means the repository has no such attribute.
            int hiddenBranchAttributeId =
                AttributeQuery.FindAttributeIdByGuid(orgId, repId, InternalAttributes.HiddenBranch.Guid, storageFiles);

            // With no hidden-branch attribute there is no condition to build, so null is returned.
            // Callers must accept a null condition here.
            if (hiddenBranchAttributeId == -1)
                return null;

            // Gathers the ids of the objects the hidden-branch attribute is set on. These are
            // passed as the branch id list that rows must not belong to.
            HashSet<int> changesetIds = AttributeRealizationQuery.GetSourceObjectIdsForAttribute(
                orgId, repId, hiddenBranchAttributeId, storageFiles);

            return new FindByChangesetNotInBranchIdsList(changesetIds);
        }
    }

    internal static class FindByChangesetReplicationLogId
    {
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> replicationLogIdCondition,
            StorageFiles storageFiles)
        {
            // The replication log id predicate is applied to log entries here. The object ids of
            // the entries that pass become the changeset id set.
            HashSet<int> changesetIds = ReplicationLogQuery.FindObjectIdsForReplicationLogIdCondition(
                orgId, repId, replicationLogIdCondition, storageFiles);
            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal static class FindByChangesetReplicationLogDate
    {
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId,
            RepId repId,
            Func<long, bool> replicationLogDateCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> changesetIds = ReplicationLogQuery.FindObjectIdsForReplicationLogDateCondition(
                orgId, repId, replicationLogDateCondition, storageFiles);
            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal static class FindByChangesetReplicationSourceRepository
    {
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> repositoryNameCondition,
            StorageFiles storageFiles)
        {
            // Runs in two steps. First it finds replication sources whose repository name passes
            // the predicate. Then it finds the log entries referring to those source ids, which
            // give the changeset ids.
            HashSet<int> srcIds = ReplicationSourceQuery.FindReplicationSourceIds(orgId, repId,
                new FindByReplicationSourceRepositoryName(
                    repositoryNameCondition), storageFiles);

            HashSet<int> changesetIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(srcIds),
                storageFiles);

            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal static class FindByChangesetReplicationSourceServer
    {
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> serverCondition,
            StorageFiles storageFiles)
        {
            // Same two-step lookup, but sources are selected by server name.
            HashSet<int> srcIds = ReplicationSourceQuery.FindReplicationSourceIds(orgId, repId,
                new FindByReplicationSourceServer(serverCondition), storageFiles);

            HashSet<int> changesetIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(srcIds),
                storageFiles);

            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal static class FindByChangesetReplicationSourceId
    {
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> sourceIdContidion,
            StorageFiles storageFiles)
        {
            // Same two-step lookup, but sources are selected by their id through the given
            // predicate.
            HashSet<int> srcIds = ReplicationSourceQuery.FindReplicationSourceIds(orgId, repId,
                new FindByReplicationSourceId(sourceIdContidion), storageFiles);

            HashSet<int> changesetIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(srcIds),
                storageFiles);

            return new FindByChangesetObjectIds(changesetIds);
        }
    }

    internal class FindByChangesetComment : IFindCondition<ChangesetRow>
    {
        internal FindByChangesetComment(Func<string, bool> commentCondition, CommentFinder commentFinder)
        {
            mCommentCondition = commentCondition;
            mCommentFinder = commentFinder;
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // GetComment is called once per tested row, with current.Id rather than ChangesetId,
            // and the predicate receives whatever string it returns.
            return mCommentCondition(mCommentFinder.GetComment(current.Id));
        }

        Func<string, bool> mCommentCondition;
        CommentFinder mCommentFinder;
    }

    internal class FindByChangesetOwner : IFindCondition<ChangesetRow>
    {
        /// <summary>
        /// Resolves owner names that pass ownerNameCondition into a set of seid ids once. Matches
        /// then only checks each row's OwnerId against that set.
        /// </summary>
        internal static IFindCondition<ChangesetRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            return new FindByChangesetOwner(
                SeidQuery.FindRepositorySeidIdsForName(orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        /// <summary>
        /// Private, so Build is the only way outside this class to obtain an instance.
        /// </summary>
        FindByChangesetOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        HashSet<int> mOwnerIds;
    }
}
