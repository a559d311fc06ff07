/*
 * Declares write operations for repository metadata apart from file data: revisions, items, child
 * items, references, merges, changesets, branches and labels. Every member takes an organization
 * id and a RepId and returns void. All but SaveChildItems also take a Guid transaction identifier,
 * and all but SaveRevisionMerges take an IOperationProgress.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using System;

namespace Codice.CM.Data
{
    /// <summary>
    /// Represents a block data store that keeps all the data of a repository minus the blob data (files) in a database.
    /// </summary>
    public interface IBlockDataStore
    {
        /// <summary>
        /// A separate list of RepObjectInfo travels beside the revisions. A replicationLogId is
        /// carried here, as it is in SaveItems, FixReferences, SaveChangesets, SaveBranches and
        /// SaveLabels.
        /// </summary>
        void SaveRevisions(
            uint orgId, RepId repId, List<RevisionInfo> revInfos,
            List<RepObjectInfo> referenceRevisions, long replicationLogId, Guid trId, IOperationProgress progress);

        void SaveItems(
            uint orgId, RepId repId, List<ItemInfo> items,
            long replicationLogId, Guid trId, IOperationProgress progress);

        void SaveChildItems(
            uint orgId, RepId repId, List<ChildItem> childitems,
            IOperationProgress progress);

        /// <summary>
        /// Takes an ObjectType along with the reference list, so one signature covers references
        /// for several object kinds.
        /// </summary>
        void FixReferences(
            uint orgId, RepId repId, List<RepObjectInfo> references,
            ObjectType type, long replicationLogId, Guid trId, IOperationProgress progress);

        void SaveReferences(
            uint orgId, RepId repId, List<DataObjectBase> references,
            Guid trId, IOperationProgress progress);

        void FixParentRevReferences(
            uint orgId, RepId repId, List<long> references,
            Guid trId, IOperationProgress progress);

        void SaveRevisionMerges(
            uint orgId, RepId repId, IList<RevisionMergeData> revisionmerges, Guid trId);

        void SaveChangesets(
            uint orgId, RepId repId, List<ChangesetInfo> changesets,
            List<RepObjectInfo> referenceChangesets,
            long replicationLogId, Guid trId, IOperationProgress progress);

        /// <summary>
        /// Parent changeset references arrive as full ChangesetInfo objects, whereas
        /// FixParentRevReferences takes bare long ids.
        /// </summary>
        void FixParentCsetReferences(
            uint orgId, RepId repId, List<ChangesetInfo> csetReferences,
            Guid trId, IOperationProgress progress);

        void SaveBranches(
            uint orgId, RepId repId, List<BranchInfo> branches,
            long replicationLogId, Guid trId, IOperationProgress progress);

        void SaveLabels(
            uint orgId, RepId repId, List<MarkerInfo> labels,
            long replicationLogId, Guid trId, IOperationProgress progress);

        void UpdateLabeledCsets(
            uint orgId, RepId repId, IList<LabeledCset> labeledCsets,
            Guid trId, IOperationProgress progress);
    }
}
