/*
 * Writes a batch of replicated labels into the destination repository within transaction trId.
 * Each label's changeset is first rewritten in place from a source object id to a destination
 * changeset id. Changesets not yet in the translator's cache are fetched with one batched query,
 * and any that cannot be found become -1. Labels already present in the destination become
 * changeset reassignments; the rest become new markers, and any that clash with an existing name
 * get a numeric suffix and a rename message. The block store then saves the new labels and updates
 * the existing ones, and the created count is added to the replicated data.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication
{
    static class LabelsWriter
    {
        internal static void WriteLabels(
            uint orgId,
            RepId repId,
            IList labels,
            Guid trId,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            RepObjectReplicated repObjBuilder,
            ReplicatedDataInfo replicatedData,
            ReplicationProgress progress)
        {
            // Initial estimate of four steps per label. The total is set even for an empty list,
            // before the early return.
            progress.SetTotal(labels.Count * 4);

            if (labels.Count == 0)
                return;

            // Must run before the loop below, which copies lb.Changeset into markers and
            // reassignments. By then lb.Changeset holds a destination changeset id or -1.
            ProcessLabeledDstChangesets(
                orgId, repId, labels, objTranslator, csetTranslator, progress);

            List<MarkerInfo> newLabels = new List<MarkerInfo>();
            List<LabeledCset> existingLabels = new List<LabeledCset>();
            foreach (MarkerInfo lb in labels)
            {
                progress.Increment();

                ReplicatedObjectInfoPusher lbReplicated = objTranslator.GetSrcObj(lb.Id);
                if (PusherObjectOperator.IsNull(ref lbReplicated))
                    throw BuildMissingLabelError(lb);

                // Existing labels are not recreated. Only their labeled changeset is updated,
                // keyed by the destination label object id.
                if (lbReplicated.bExists)
                {
                    mLog.DebugFormat(
                        "Marker {0} ({1}) already exists, reconciling",
                        lb.Name, lbReplicated.GUID.ToString());

                    LabeledCset labeledCset = new LabeledCset();
                    labeledCset.LabelId = lbReplicated.ObjectId;
                    labeledCset.ChangesetId = lb.Changeset;

                    existingLabels.Add(labeledCset);

                    continue;
                }

                MarkerInfo marker = new MarkerInfo();
                marker.Name = lb.Name;
                marker.Changeset = lb.Changeset;

                repObjBuilder.FillRepObject(
                    marker, lbReplicated, lb.Id,
                    string.Empty, lb.Comment,
                    lb.UtcTimeStamp);
                repObjBuilder.FillLabelAclId(marker, lbReplicated);

                newLabels.Add(marker);
            }

            // Renaming happens before saving, so the stored names are the suffixed ones.
            CheckLabelsNames(orgId, repId, newLabels, replicatedData);

            // Resets the total. labels.Count twice covers the translation pass and the loop above,
            // each of which increments once per label; the remainder is left for saving and
            // updating.
            progress.SetTotal(labels.Count * 2 + newLabels.Count + newLabels.Count + existingLabels.Count);

            DataStoreFactory.GetBlockStore().SaveLabels(orgId, repId, newLabels,
                repObjBuilder.ReplicationLogId, trId, progress);

            DataStoreFactory.GetBlockStore().UpdateLabeledCsets(orgId, repId, existingLabels, trId, progress);

            replicatedData.CreatedLabels += newLabels.Count;
        }

        /// <summary>
        /// Each label is counted once in progress, either in the first loop or after the batch
        /// load. Labels resolved in the first loop are rewritten immediately. Unresolved ones keep
        /// their source object id, so the second loop can look the source object up again.
        /// </summary>
        static void ProcessLabeledDstChangesets(
            uint orgId,
            RepId repId,
            IList labels,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            ReplicationProgress progress)
        {
            List<long> neededDstCsetsObjIds = new List<long>();

            List <MarkerInfo> labelsWithCsetNotCached = new List<MarkerInfo>();

            foreach(MarkerInfo lb in labels)
            {
                // -1 means the translator has no destination id for this source object id.
                long dstCsetId = csetTranslator.GetDestinationChangesetIdFromSourceObjectId(lb.Changeset);
                if (dstCsetId != -1)
                {
                    lb.Changeset = dstCsetId;
                    progress.Increment();
                    continue;
                }

                ReplicatedObjectInfoPusher csetSrc = objTranslator.GetSrcObj(lb.Changeset);
                if (PusherObjectOperator.IsNull(ref csetSrc) || !csetSrc.bExists)
                {
                    mLog.WarnFormat(
                        "The label {0} ({1}) is pointing to a not existing changeset {2}",
                        lb.Name, lb.GUID, csetSrc.GUID);

                    // -1 marks the label as pointing to no changeset.
                    lb.Changeset = -1;
                    progress.Increment();
                    continue;
                }

                if (csetTranslator.IsDestinationChangesetIdCached(csetSrc.GUID))
                {
                    lb.Changeset = csetTranslator.GetDestinationChangesetIdFromGuid(
                        csetSrc.GUID);

                    progress.Increment();
                    continue;
                }

                // Collected so that all uncached changesets are fetched with a single query.
                neededDstCsetsObjIds.Add(csetSrc.ObjectId);
                labelsWithCsetNotCached.Add(lb);
            }

            if (labelsWithCsetNotCached.Count == 0)
                return;

            LoadNeededDstChangesets(orgId, repId, neededDstCsetsObjIds, csetTranslator);

            foreach(MarkerInfo lb in labelsWithCsetNotCached)
            {
                progress.Increment();

                ReplicatedObjectInfoPusher csetSrc = objTranslator.GetSrcObj(lb.Changeset);
                // The batch query may not return every requested changeset. Any that are still
                // uncached end up as -1.
                if (!csetTranslator.IsDestinationChangesetIdCached(csetSrc.GUID))
                {
                    mLog.WarnFormat(
                        "The label {0} ({1}) is pointing to a not existing changeset {2}",
                        lb.Name, lb.GUID, csetSrc.GUID);

                    lb.Changeset = -1;
                    continue;
                }

                lb.Changeset = csetTranslator.GetDestinationChangesetIdFromGuid(csetSrc.GUID);
            }
        }

        static void LoadNeededDstChangesets(
            uint orgId, RepId repId,
            List<long> neededDstCsetsObjIds,
            ChangesetTranslator csetTranslator)
        {
            // Results are only cached here. The caller then checks the cache label by label.
            IList<ChangesetInfo> dstCsets = DataQueryFactory.Get().GetChangesets(
                orgId, repId, neededDstCsetsObjIds);

            foreach(ChangesetInfo dstCset in dstCsets)
            {
                csetTranslator.CacheDstCsetId(dstCset.GUID, dstCset.ChangesetId);
            }
        }

        static void CheckLabelsNames(
            uint orgId, RepId repId, List<MarkerInfo> newLabels, ReplicatedDataInfo replicatedData)
        {
            List<String> names = GetLabelsNames(newLabels);

            // One query covers all names. Only labels whose name already exists in the destination
            // are renamed.
            List<string> existingNames = DataQueryFactory.Get().GetExistingLabelsNames(
                orgId, repId, names);

            if (existingNames.Count == 0)
                return;

            foreach(MarkerInfo lb in newLabels)
            {
                if (!existingNames.Contains(lb.Name))
                    continue;

                lb.Name = GetNewName(orgId, repId, lb.Name, replicatedData);
            }
        }

        static List<string> GetLabelsNames(IList<MarkerInfo> newLabels)
        {
            List<string> names = new List<string>(newLabels.Count);
            foreach (MarkerInfo newLb in newLabels)
            {
                names.Add(newLb.Name);
            }
            return names;
        }

        static string GetNewName(
            uint orgId, RepId repId, string name, ReplicatedDataInfo replicatedData)
        {
            string newName = name;
            int j = 0;
            // Tries name-0, name-1 and so on until no marker has that name. For example, if BL1
            // and BL1-0 exist, BL1 becomes BL1-1. The bare original name is never retried.
            do
            {
                newName = string.Format("{0}-{1}", name, j++);
            } while (DataQueryFactory.Get().FindMarkerByName(orgId, repId, newName) != null);

            mLog.InfoFormat(
                "A label named {0} already exist, the label will be renamed to {1}", name, newName);

            // Messages starts as null and is created on the first rename.
            if (replicatedData.Messages == null)
                replicatedData.Messages = new List<PlasticMessage>();

            replicatedData.Messages.Add(
                new PlasticMessage("REPLICATION_MSG_LABEL_RENAMED", name, newName));

            return newName;
        }

        /// <summary>
        /// Logs the error and returns the exception. The caller throws it.
        /// </summary>
        static CmException BuildMissingLabelError(MarkerInfo lb)
        {
            mLog.ErrorFormat("Label {0} (id:{1}) doesn't exist!!!", lb.Name, lb.Id);
            return new CmException("REPLICATION_LABEL_CANTBELINKED", lb.Name, lb.Id);
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
