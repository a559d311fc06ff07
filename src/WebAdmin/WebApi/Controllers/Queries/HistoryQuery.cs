/*
 * Builds the change history of one item, given a path and a changeset, as a list of HistoryModel
 * entries. It finds the item's id in that changeset's tree, reads the item's revision history, and
 * separately searches for moves and removals of the same item. Owner names and branch names are
 * then resolved in batches into two dictionaries. Each record is turned into a model by a builder
 * that looks names up in those dictionaries, so both must be complete before the returned sequence
 * is enumerated.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    /// <summary>
    /// Holds one SeidNameResolver per instance and otherwise keeps no state between calls.
    /// </summary>
    public class HistoryQuery : IHistoryQuery
    {
        /// <summary>
        /// Explicit interface implementation, so it can only be called through an IHistoryQuery
        /// reference. Every server call goes through AuthenticatedCall.RunForOrganization with the
        /// same organization, seid and methodCall.
        /// </summary>
        IEnumerable<HistoryModel> IHistoryQuery.Get(
           string organization,
           RepId repId,
           int changesetId,
           string path,
           SEID seid,
           PlasticMethodCall methodCall)
        {
            // The tree is requested only to map the path at that changeset to a node. Its
            // RevInfo.ItemId is what every later query is keyed on.
            TreeNode revisionNode = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetItemHandler().GetChangesetTree(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    changesetId,
                    path,
                    TreeOptions.None,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // An item not found at that changeset yields null rather than an empty sequence.
            if (revisionNode == null)
                return null;

            // Returns every history record of the item, across all branches. Revisions and branch
            // entries are mixed together and are split apart below.
            IEnumerable<HistoryBase> items = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetItemHandler().GetRevisionHistory(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    revisionNode.RevInfo.ItemId,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // Keeps only the revision records. Branch records from the same list are read
            // separately for their names.
            HistoryRevision[] revisions = items
                .Where(item => item is HistoryRevision)
                .Cast<HistoryRevision>()
                .ToArray();

            // The two queries differ only in the flag. Moves are searched with the first, removals
            // with the second.
            Query historyQuery = QueryBuilder.BuildHistoryItemIdQuery(revisionNode.RevInfo.ItemId, false);
            Query lostHistoryQuery = QueryBuilder.BuildHistoryItemIdQuery(revisionNode.RevInfo.ItemId, true);

            // Both results are materialized with ToArray, so GetSeids, the branch lookup and the
            // final Concat all read the same arrays without searching again.
            MoveRealizationInfo[] moved = ObjectFinder.FindObjects<MoveRealizationInfo>(organization,
                repId, historyQuery, seid, methodCall).ToArray();

            RemovedRealizationInfo[] deleted = ObjectFinder.FindObjects<RemovedRealizationInfo>(organization,
                repId, lostHistoryQuery, seid, methodCall).ToArray();

            // Owner names are resolved in one batch. Duplicates are removed first, so each owner
            // is looked up once and shared by every entry.
            Dictionary<SEID, string> solvedSeids = mSeidNameResolver.ResolveSeidNames(
                organization, GetSeids(revisions, moved, deleted));

            // Seeds the branch-name map from the branch entries that the history call already
            // returned, which saves a lookup for those ids.
            Dictionary<long, string> branchNames = GetHistoryBranchNames(items
                .Where(item => item is HistoryBranch)
                .Cast<HistoryBranch>());

            // Moves and deletions can sit on branches the revision history never listed, so their
            // names are fetched and merged in here. This must happen before the models are built,
            // because the builders index branchNames directly.
            foreach (var (Id, Name) in SolveMovedAndDeletedBranchNames(
                organization, repId, branchNames, moved, deleted, seid, methodCall))
            {
                // Assignment through the indexer overwrites instead of throwing, though ids
                // already present were filtered out before the lookup.
                branchNames[Id] = Name;
            }

            // The result is lazy and keeps source order: all revisions, then moves, then
            // deletions, with no sorting by date. The dictionaries are already complete by this
            // point, so deferred execution still finds every name.
            return revisions
                .Select(historyRev => BuildHistoryModelFromRevision(historyRev, branchNames, solvedSeids))
                .Concat(moved.Select(info => BuildHistoryModelFromMoved(info, branchNames, solvedSeids)))
                .Concat(deleted.Select(info => BuildHistoryModelFromDeleted(info, branchNames, solvedSeids)));
        }

        /// <summary>
        /// Gathers owners from all three sources into one sequence. Distinct collapses repeats
        /// using SEID's own equality, so three entries by the same user produce a single SEID.
        /// </summary>
        static IEnumerable<SEID> GetSeids(
            IEnumerable<HistoryRevision> revs,
            IEnumerable<MoveRealizationInfo> moved,
            IEnumerable<RemovedRealizationInfo> deleted)
        {
            return revs.Select(rev => rev.Owner)
                .Concat(moved.Select(rev => rev.Owner)
                .Concat(deleted.Select(rev => rev.Owner))).Distinct();
        }

        /// <summary>
        /// Builds the map from branch id to branch name. If an id appears twice, the last name seen
        /// wins instead of throwing.
        /// </summary>
        static Dictionary<long, string> GetHistoryBranchNames(
            IEnumerable<HistoryBranch> branches)
        {
            var result = new Dictionary<long, string>();

            foreach (var branch in branches)
                result[branch.Id] = branch.Name;

            return result;
        }

        /// <summary>
        /// Returns names only for branches that are still unknown. The caller merges them into the
        /// main map.
        /// </summary>
        static Dictionary<long, string> SolveMovedAndDeletedBranchNames(
            string organization,
            RepId repId,
            IReadOnlyDictionary<long, string> solvedBranches,
            IReadOnlyList<MoveRealizationInfo> moved,
            IEnumerable<RemovedRealizationInfo> deleted,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Both ends of each move are collected. Only ids not already named are sent to the
            // lookup, and Distinct keeps each id to a single entry.
            IEnumerable<long> notResolvedBranches = moved.Select(rev => rev.DstDirRev.BranchId)
                .Concat(moved.Select(rev => rev.SrcDirRev.BranchId))
                .Concat(deleted.Select(rev => rev.DirRev.BranchId))
                .Where(branchId => !solvedBranches.ContainsKey(branchId))
                .Distinct();

            // Receives the lazy id sequence, which is evaluated against solvedBranches when the
            // lookup enumerates it.
            Dictionary<long, string> result = ObjectFinder.GetBranchNames(organization, repId,
                notResolvedBranches, seid, methodCall);

            return result;
        }

        /// <summary>
        /// A revision with no parent, where ParentRevisionId is -1, is reported as Added, and any
        /// other revision as Changed. Both lookups use the indexer and throw KeyNotFoundException
        /// if a branch or owner is missing.
        /// </summary>
        static HistoryModel BuildHistoryModelFromRevision(
            HistoryRevision historyRev,
            IReadOnlyDictionary<long, string> branchNames,
            IReadOnlyDictionary<SEID, string> seids)
        {
            return new HistoryModel()
            {
                Name = historyRev.Name,
                Branch = branchNames[historyRev.BranchId],
                BranchId = historyRev.BranchId,
                Changeset = historyRev.ChangeSet,
                Comment = historyRev.Comment,
                Date = historyRev.UtcTimeStamp,
                Owner = seids[historyRev.Owner],
                ParentRevision = historyRev.ParentRevisionId,
                Revision = historyRev.Id,
                Type = historyRev.ParentRevisionId == -1 ?
                    HistoryType.Added : HistoryType.Changed,
                Size = historyRev.Size,
            };
        }

        /// <summary>
        /// Name and PrevName are the last segment after splitting on "/". For example, "/src/a.cs"
        /// splits to "", "src" and "a.cs", giving "a.cs". Revision and ParentRevision both take the
        /// move's own id, and the date, branch, owner and size come from the destination directory
        /// revision.
        /// </summary>
        static HistoryModel BuildHistoryModelFromMoved(
            MoveRealizationInfo move,
            IReadOnlyDictionary<long, string> branchNames,
            IReadOnlyDictionary<SEID, string> seids)
        {
            return new HistoryModel()
            {
                Name = move.DstCmPath.Split("/")[move.DstCmPath.Split("/").Length - 1],
                PrevName = move.SrcCmPath.Split("/")[move.SrcCmPath.Split("/").Length - 1],
                Branch = branchNames[move.DstDirRev.BranchId],
                BranchId = move.DstDirRev.BranchId,
                Changeset = move.DstDirRev.Changeset,
                Comment = $"Moved from {move.SrcCmPath} to {move.DstCmPath}",
                Date = move.DstDirRev.UtcTimeStamp,
                Owner = seids[move.DstDirRev.Owner],
                ParentRevision = move.Id,
                Revision = move.Id,
                Type = HistoryType.Moved,
                Size = move.DstDirRev.Size,
            };
        }

        /// <summary>
        /// Works like the move builder but has a single path. Name is the last "/" segment of
        /// CmPath, and the date, branch, owner and size come from DirRev.
        /// </summary>
        static HistoryModel BuildHistoryModelFromDeleted(
            RemovedRealizationInfo deleted,
            IReadOnlyDictionary<long, string> branchNames,
            IReadOnlyDictionary<SEID, string> seids)
        {
            return new HistoryModel()
            {
                Name = deleted.CmPath.Split("/")[deleted.CmPath.Split("/").Length - 1],
                Branch = branchNames[deleted.DirRev.BranchId],
                BranchId = deleted.DirRev.BranchId,
                Changeset = deleted.DirRev.Changeset,
                Comment = $"Removed {deleted.CmPath}",
                Date = deleted.DirRev.UtcTimeStamp,
                Owner = seids[deleted.DirRev.Owner],
                ParentRevision = deleted.Id,
                Revision = deleted.Id,
                Type = HistoryType.Deleted,
                Size = deleted.DirRev.Size,
            };
        }

        /// <summary>
        /// Looks the handler up on each call rather than caching it.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            // The cast throws InvalidCastException if the service registered under this name is of
            // another type.
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }

        /// <summary>
        /// Created with the query and used once per Get call to turn the collected SEIDs into
        /// names.
        /// </summary>
        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
