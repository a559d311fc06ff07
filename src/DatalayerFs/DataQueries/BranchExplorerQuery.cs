/*
 * Assembles the branch explorer view of one repository for a date interval: changeset, branch,
 * label and link realization rows are read from storage files and turned into Changeset, Branch,
 * Label and MergeLink objects. Changesets are loaded first because every later step depends on
 * them: branches add any branch a loaded changeset lives on, labels are kept only if their
 * changeset was loaded, and merge links only if both ends resolve. One HiddenObjects instance is
 * shared by the changeset and branch steps and must see changesets before branches. Branch and
 * label owners and ACL data are gathered into the result's security check data, and branch names
 * are resolved last through the given data provider.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using static Codice.CM.Common.BranchExplorerData;
using MergeLink = Codice.CM.Common.BranchExplorerData.MergeLink;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using static Codice.CM.Data.BranchNameResolver;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    internal static class BranchExplorerQuery
    {
        /// <summary>
        /// The call order matters: the branch step throws unless the changeset step ran first.
        /// Labels and merge links are matched against result.Changesets, so when hidden branches
        /// are excluded, labels and merge links on changesets of hidden branches drop out too.
        /// </summary>
        internal static ServerBranchExplorerData GetBranchExplorerData(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            BranchExplorerOptions options,
            IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            ServerBranchExplorerData result = new ServerBranchExplorerData();
            // The branch and label steps both fill this one shared instance, keyed by branch id
            // and by label id.
            result.SecurityCheckDatas = new ServerBranchExplorerData.SecurityCheckData();

            HiddenObjects hiddenObjects = new HiddenObjects(
                orgId, repId, storageFiles);
            bool bIncludeHidden = options.HasFlag(BranchExplorerOptions.IncludeHidden);

            result.Changesets = GetBranchExplorerChangesets(
                orgId, repId, start, end, hiddenObjects, bIncludeHidden, storageFiles, seidCache);

            result.Branches = GetBranchExplorerBranches(
                orgId, repId, start, end, result.Changesets,
                result.SecurityCheckDatas, hiddenObjects, bIncludeHidden,
                storageFiles, seidCache);

            result.Labels = GetBranchExplorerLabels(
                orgId, repId, start, end, result.Changesets,
                result.SecurityCheckDatas, storageFiles, seidCache);

            result.MergeLinks = GetBranchExplorerMergeLinks(
                orgId, repId, start, end, result.Changesets, storageFiles);

            Codice.CM.Data.BranchNameResolver.ResolveBranchNames(
                orgId, repId, result.Branches, branchNameProvider);

            return result;
        }

        /// <summary>
        /// Hidden state is computed from every row read, before any filtering, so the hidden set
        /// covers the branches of changesets that are then dropped.
        /// </summary>
        static List<Changeset> GetBranchExplorerChangesets(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            HiddenObjects hiddenObjects,
            bool bIncludeHidden,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<ChangesetRow> rows = ChangesetReader.Read(
                new FindByChangesetDateInterval(start, end),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            // Must run on the unfiltered rows, because it records which branch ids were checked,
            // and the branch step later reuses that record.
            hiddenObjects.CalculateFromChangesets(rows);

            if (!bIncludeHidden)
                hiddenObjects.FilterChangesets(rows);

            // Ids are gathered after filtering, so replication sources are looked up only for
            // changesets that are kept; the list keeps the order of rows.
            List<int> objectIds = new List<int>(rows.Count);
            foreach (ChangesetRow row in rows)
            {
                objectIds.Add(row.Id);
            }

            List<ReplicationSourceInfo> rsis = ReplicationSourceQuery.GetReplicationSourcesForObjects(
                orgId, repId, objectIds, storageFiles);

            List<Changeset> result = new List<Changeset>(rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                ChangesetRow row = rows[i];
                Changeset csetInfo = new Changeset();
                csetInfo.ObjectId = row.Id;
                csetInfo.CsetId = row.ChangesetId;
                csetInfo.ParentCsetId = row.ParentId;
                csetInfo.BrId = row.BranchId;
                // The stored value is passed to the DateTime constructor as a tick count.
                csetInfo.TimeStamp = new DateTime(row.TimeStamp);

                SEID owner = seidCache.GetRepositorySeid(orgId, repId, row.OwnerId);
                csetInfo.Owner = owner;

                // rsis[i] is paired with rows[i], so this relies on the replication list having
                // one entry per object id in the same order; a null entry gives an empty name and
                // server.
                SetChangesetReplicationSource(csetInfo, rsis[i]);

                // The row GUID is split into high and low longs; merge links later copy these
                // pairs as their source and destination.
                GUIDStorer.GuidToLongs(
                    ChangesetRow.GetGuid(ref row), out csetInfo.GuidHigh, out csetInfo.GuidLow);
                result.Add(csetInfo);
            }

            return result;
        }

        /// <summary>
        /// Branch names are read for the same branch rows in the same order, so index i ties each
        /// row to its name.
        /// </summary>
        static List<Branch> GetBranchExplorerBranches(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            List<Changeset> changesets,
            ServerBranchExplorerData.SecurityCheckData securityCheckData,
            HiddenObjects hiddenObjects,
            bool bIncludeHidden,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<BranchRow> branches = GetBranchesInInterval(
                orgId, repId, start, end, changesets, hiddenObjects, bIncludeHidden, storageFiles);

            List<string> names = BranchQuery.GetBranchNames(
                branches, storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            List<Branch> result = new List<Branch>(branches.Count);
            for (int i = 0; i < branches.Count; i++)
            {
                BranchRow row = branches[i];
                Branch branch = new Branch();
                branch.BrId = row.Id;
                branch.HeadCset = row.ChangesetId;
                branch.ParentBrId = row.ParentId;
                branch.FullName = names[i];
                branch.TimeStamp = new DateTime(row.Timestamp);
                // For branches added because a loaded changeset lives on them, this flag comes
                // from the hidden set computed from changesets.
                branch.IsHidden = hiddenObjects.IsBranchHidden(row.Id);
                GUIDStorer.GuidToLongs(
                    BranchRow.GetGuid(ref row), out branch.GuidHigh, out branch.GuidLow);

                // Security data is keyed by branch id, and the SEID looked up for it is also used
                // as the branch owner.
                var objectSecurityCheckData = new ServerBranchExplorerData.ObjectSecurityCheckData();
                objectSecurityCheckData.AclId = row.AclId;
                objectSecurityCheckData.OwnerId = row.OwnerId;
                objectSecurityCheckData.Seid = seidCache.GetRepositorySeid(orgId, repId, row.OwnerId);
                securityCheckData.AddObjectSecurityCheckData(branch.BrId, objectSecurityCheckData);
                branch.Owner = objectSecurityCheckData.Seid;

                result.Add(branch);
            }

            return result;
        }

        /// <summary>
        /// names holds one entry per label row read, so names[i] stays aligned even when a label is
        /// skipped below.
        /// </summary>
        static List<Label> GetBranchExplorerLabels(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            List<Changeset> changesets,
            ServerBranchExplorerData.SecurityCheckData securityCheckData,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<LabelRow> labels = LabelReader.Read(
                new FindByLabelDateInterval(start, end),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            List<string> names = GetLabelNames(orgId, repId, labels, storageFiles);
            // Keyed by changeset number, which is what LabelRow.ChangesetId holds.
            Dictionary<long, Changeset> chsetMap = GetChangesetsIndexedByNumber(changesets);

            List<Label> result = new List<Label>(labels.Count);
            for (int i = 0; i < labels.Count; i++)
            {
                LabelRow labelRow = labels[i];
                Changeset cset;
                // Labels on changesets that were not loaded are dropped, including changesets
                // removed as hidden. Example: a label on changeset 40 when only 38 and 41 were
                // loaded is skipped.
                if (!chsetMap.TryGetValue(labelRow.ChangesetId, out cset))
                    continue;

                Label label = new Label();
                label.CsetId = labelRow.ChangesetId;
                label.LabelId = labelRow.Id;
                label.Name = names[i];
                // The label's branch is taken from its changeset, not from the label row.
                label.BrId = cset.BrId;
                GUIDStorer.GuidToLongs(
                    LabelRow.GetGuid(ref labelRow), out label.GuidHigh, out label.GuidLow);

                var objectSecurityCheckData = new ServerBranchExplorerData.ObjectSecurityCheckData();
                objectSecurityCheckData.AclId = labelRow.AclId;
                objectSecurityCheckData.OwnerId = labelRow.OwnerId;
                objectSecurityCheckData.Seid = seidCache.GetRepositorySeid(orgId, repId, labelRow.OwnerId);
                securityCheckData.AddObjectSecurityCheckData(label.LabelId, objectSecurityCheckData);
                label.Owner = objectSecurityCheckData.Seid;

                result.Add(label);
            }

            return result;
        }

        static List<MergeLink> GetBranchExplorerMergeLinks(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            List<Changeset> csets,
            StorageFiles storageFiles)
        {
            // Names are read for every link, not only those used in the interval, so
            // names[linkReal.LinkId] below finds a name for any realization; an unknown link id
            // throws.
            Dictionary<int, string> names = GetLinkNames(orgId, repId, storageFiles);

            List<LinkRealizationRow> linkReals = LinkRealizationReader.Read(
                new FindByLinkRealizationDateInterval(start, end),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            Dictionary<long, Changeset> indexedCsets = GetChangesetsIndexedByObjectId(csets);
            // Interval realizations are indexed by their own id so that interval cherry-pick
            // realizations can use them as their source.
            Dictionary<int, Guid> intervalLinks = GetIntervalLinks(linkReals, names);

            List<MergeLink> result = new List<MergeLink>(linkReals.Count);
            for (int i = 0; i < linkReals.Count; i++)
            {
                LinkRealizationRow linkReal = linkReals[i];
                string linkName = names[linkReal.LinkId];

                MergeLink mergeLink = BuildMergeLink(
                    ref linkReal, linkName, indexedCsets, intervalLinks);
                // A realization whose source or destination cannot be resolved comes back as null
                // and is left out.
                if (mergeLink != null)
                    result.Add(mergeLink);
            }

            return result;
        }

        /// <summary>
        /// Returns branches dated in the interval plus any branch that a loaded changeset belongs
        /// to but that the first read missed. Example: date-range rows for branches 1 and 2 with
        /// changesets on branches 2 and 5 give a second read for branch 5 and a result of 1, 2, 5.
        /// </summary>
        static List<BranchRow> GetBranchesInInterval(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            List<Changeset> changesets,
            HiddenObjects hiddenObjects,
            bool bIncludeHidden,
            StorageFiles storageFiles)
        {
            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchDateInterval(start, end),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            // Collected before filtering, so a hidden branch removed below still counts as
            // obtained and is not read again by id.
            HashSet<int> branchIdsAlreadyObtained = new HashSet<int>(branches.Count);
            foreach (BranchRow branch in branches)
            {
                branchIdsAlreadyObtained.Add(branch.Id);
            }

            hiddenObjects.CalculateFromBranchesAfterCalculatingFromChangesets(branchIdsAlreadyObtained);

            // Branches appended later need no filtering: with hidden excluded, changesets on
            // hidden branches were already removed, so those branch ids never reach the second
            // read.
            if (!bIncludeHidden)
                hiddenObjects.FilterBranches(branches);

            HashSet<int> nonObtainedBranchIds = new HashSet<int>();
            foreach (Changeset chset in changesets)
            {
                int brId = (int)chset.BrId;
                if (branchIdsAlreadyObtained.Contains(brId))
                    continue;
                nonObtainedBranchIds.Add(brId);
            }

            // Skips the second read when every changeset's branch was already in the date-range
            // read.
            if (nonObtainedBranchIds.Count == 0)
                return branches;

            List<BranchRow> branchesFromChangesets = BranchReader.Read(
                new FindByBranchIds(nonObtainedBranchIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            branches.AddRange(branchesFromChangesets);
            return branches;
        }

        /// <summary>
        /// Returns one name per label row, in row order, read through each row's name offset.
        /// </summary>
        static List<string> GetLabelNames(uint orgId, RepId repId, List<LabelRow> labels, StorageFiles storageFiles)
        {
            List<long> nameOffsets = new List<long>(labels.Count);
            foreach (LabelRow label in labels)
            {
                nameOffsets.Add(label.NameOffset);
            }

            return DatalayerFs.Serializers.Names.NameReader.ReadNamesList(nameOffsets,
                storageFiles.GetRepositoryLabelNamesFile(orgId, repId));
        }

        /// <summary>
        /// Dictionary.Add throws if two changesets share a number.
        /// </summary>
        static Dictionary<long, Changeset> GetChangesetsIndexedByNumber(List<Changeset> changesets)
        {
            Dictionary<long, Changeset> result = new Dictionary<long, Changeset>(changesets.Count);
            foreach (Changeset chset in changesets)
            {
                result.Add(chset.CsetId, chset);
            }

            return result;
        }

        /// <summary>
        /// Keyed by object id because link realization SrcId and DstId are looked up as changeset
        /// object ids, not changeset numbers.
        /// </summary>
        static Dictionary<long, Changeset> GetChangesetsIndexedByObjectId(List<Changeset> changesets)
        {
            Dictionary<long, Changeset> result = new Dictionary<long, Changeset>(changesets.Count);
            foreach (Changeset chset in changesets)
            {
                result.Add(chset.ObjectId, chset);
            }

            return result;
        }

        /// <summary>
        /// Pairs each link id with the name read at the same index from the link names file; a
        /// duplicate link id makes Add throw.
        /// </summary>
        static Dictionary<int, string> GetLinkNames(uint orgId, RepId repId, StorageFiles storageFiles)
        {
            List<LinkRow> links = LinkReader.ReadAll(storageFiles.GetRepositoryLinksFile(orgId, repId));
            List<long> nameOffsets = new List<long>(links.Count);
            foreach (LinkRow link in links)
            {
                nameOffsets.Add(link.NameOffset);
            }

            List<string> names = DatalayerFs.Serializers.Names.NameReader.ReadNamesList(nameOffsets,
                storageFiles.GetRepositoryLinkNamesFile(orgId, repId));

            Dictionary<int, string> result = new Dictionary<int, string>(links.Count);
            for (int i = 0; i < links.Count; i++)
            {
                result.Add(links[i].Id, names[i]);
            }

            return result;
        }

        /// <summary>
        /// Indexes only realizations of the link named "interval", from realization id to GUID;
        /// these are the sources that interval cherry-pick realizations point at.
        /// </summary>
        static Dictionary<int, Guid> GetIntervalLinks(
            List<LinkRealizationRow> linkReals,
            Dictionary<int, string> linkNames)
        {
            Dictionary<int, Guid> result = new Dictionary<int, Guid>();
            for (int i = 0; i < linkReals.Count; i++)
            {
                LinkRealizationRow linkReal = linkReals[i];
                if (linkNames[linkReal.LinkId] != "interval")
                    continue;

                result.Add(linkReal.Id, LinkRealizationRow.GetGuid(ref linkReal));
            }

            return result;
        }

        /// <summary>
        /// Name and GUID are set first, but the link is returned only when both source and
        /// destination resolve; otherwise the result is null.
        /// </summary>
        static MergeLink BuildMergeLink(
            ref LinkRealizationRow linkReal,
            string linkName,
            Dictionary<long, Changeset> csets,
            Dictionary<int, Guid> intervalLinks)
        {
            MergeLink mergeLink = new MergeLink();
            mergeLink.Name = linkName;
            GUIDStorer.GuidToLongs(
                LinkRealizationRow.GetGuid(ref linkReal),
                out mergeLink.GuidHigh, out mergeLink.GuidLow);

            if (!TrySetMergeLinkSource(
                    mergeLink, ref linkReal, linkName, csets, intervalLinks))
                return null;

            if (!TrySetMergeLinkDestination(mergeLink, ref linkReal, csets))
                return null;

            return mergeLink;
        }

        /// <summary>
        /// For these link names the source is an interval realization rather than a changeset.
        /// </summary>
        static bool IsIntervalDestinationLink(string linkName)
        {
            return linkName == "intervalcherrypick"
                || linkName == "intervalcherrypicksubtractive";
        }

        static bool TrySetMergeLinkSource(
            MergeLink mergeLink,
            ref LinkRealizationRow linkReal,
            string linkName,
            Dictionary<long, Changeset> csets,
            Dictionary<int, Guid> intervalLinks)
        {
            if (IsIntervalDestinationLink(linkName))
                return TrySetMergeLinkSourceFromInterval(
                    mergeLink, ref linkReal, intervalLinks);

            return TrySetMergeLinkSourceFromCset(mergeLink, ref linkReal, csets);
        }

        static bool TrySetMergeLinkSourceFromInterval(
            MergeLink mergeLink,
            ref LinkRealizationRow linkReal,
            Dictionary<int, Guid> intervalLinks)
        {
            Guid guid;
            // SrcId is the id of an interval realization, which is found only if that realization
            // was also read within the same date interval.
            if (!intervalLinks.TryGetValue(linkReal.SrcId, out guid))
                return false;

            GUIDStorer.GuidToLongs(guid,
                out mergeLink.SourceGuidHigh, out mergeLink.SourceGuidLow);
            return true;
        }

        static bool TrySetMergeLinkSourceFromCset(
            MergeLink mergeLink,
            ref LinkRealizationRow linkReal,
            Dictionary<long, Changeset> csets)
        {
            Changeset cset;
            // SrcId is looked up as a changeset object id; a source outside the loaded changesets
            // rejects the link.
            if (!csets.TryGetValue((long)linkReal.SrcId, out cset))
                return false;

            mergeLink.SourceGuidHigh = cset.GuidHigh;
            mergeLink.SourceGuidLow = cset.GuidLow;
            return true;
        }

        static bool TrySetMergeLinkDestination(
            MergeLink mergeLink,
            ref LinkRealizationRow linkReal,
            Dictionary<long, Changeset> csets)
        {
            Changeset cset;
            // For every link kind the destination is a loaded changeset, looked up by object id.
            if (!csets.TryGetValue((long)linkReal.DstId, out cset))
                return false;

            mergeLink.DestinationGuidHigh = cset.GuidHigh;
            mergeLink.DestinationGuidLow = cset.GuidLow;
            return true;
        }

        static void SetChangesetReplicationSource(
            Changeset changeset,
            ReplicationSourceInfo replicationSource)
        {
            // A missing source gives empty strings, so neither field is left null.
            if (replicationSource == null)
            {
                changeset.ReplicationSourceRepName = string.Empty;
                changeset.ReplicationSourceRepServer = string.Empty;
                return;
            }

            changeset.ReplicationSourceRepName = replicationSource.RepositoryName;
            changeset.ReplicationSourceRepServer = replicationSource.Server;
        }

        /// <summary>
        /// Tracks which branches carry the hidden-branch attribute. mAttributeId is null until
        /// CalculateFromChangesets runs and -1 when the attribute lookup returns -1; in that case
        /// every set stays null, nothing is filtered and IsBranchHidden returns false.
        /// </summary>
        class HiddenObjects
        {
            int? mAttributeId;
            /// <summary>
            /// Branch ids of the loaded changesets that were already checked, so the branch step
            /// can skip a second query when it adds no new ids.
            /// </summary>
            HashSet<int> mBranchIdsCheckedForChangesets;
            /// <summary>
            /// The checked branch ids that carry the attribute; used to filter changesets.
            /// </summary>
            HashSet<int> mHiddenBranchIdsForChangesetsCheck;
            /// <summary>
            /// Final hidden set for branch filtering and IsBranchHidden; it may be the same
            /// instance as mHiddenBranchIdsForChangesetsCheck.
            /// </summary>
            HashSet<int> mHiddenBranchIds;

            readonly uint mOrgId;
            readonly RepId mRepId;
            readonly StorageFiles mStorageFiles;

            internal HiddenObjects(uint orgId, RepId repId, StorageFiles storageFiles)
            {
                mOrgId = orgId;
                mRepId = repId;
                mStorageFiles = storageFiles;
            }

            internal void CalculateFromChangesets(List<ChangesetRow> changesets)
            {
                mAttributeId = AttributeQuery.FindAttributeIdByGuid(
                    mOrgId, mRepId,
                    InternalAttributes.HiddenBranch.Guid,
                    mStorageFiles);

                // With -1 both sets stay null, which the filter methods treat as nothing hidden.
                if (mAttributeId == -1)
                    return;

                HashSet<int> branchIds = new HashSet<int>();
                foreach (ChangesetRow cset in changesets)
                {
                    branchIds.Add(cset.BranchId);
                }

                // Asks which of these branch ids are source objects of a realization of the
                // attribute.
                mHiddenBranchIdsForChangesetsCheck =
                AttributeRealizationQuery.GetSourceObjectIdsInHashSetForAttribute(
                    mOrgId, mRepId,
                    mAttributeId.Value,
                    branchIds,
                    mStorageFiles);
                mBranchIdsCheckedForChangesets = branchIds;
            }

            internal void FilterChangesets(List<ChangesetRow> changesets)
            {
                if (mHiddenBranchIdsForChangesetsCheck == null)
                    return;

                // Walks backwards so RemoveAt does not shift items that have not been visited yet.
                for (int i = changesets.Count - 1; i >= 0; i--)
                {
                    var cset = changesets[i];
                    if (mHiddenBranchIdsForChangesetsCheck.Contains(cset.BranchId))
                        changesets.RemoveAt(i);
                }
            }

            internal void CalculateFromBranchesAfterCalculatingFromChangesets(HashSet<int> branchIds)
            {
                // A null id means the changeset step never ran, so there is no checked set to
                // compare against.
                if (mAttributeId == null)
                    throw new Exception("CalculateFromChangesets must be called before " +
                        "CalculateFromBranchesAfterCalculatingFromChangesets.");

                if (mAttributeId == -1)
                    return;

                // If every branch read by date was already checked through changesets, the set is
                // reused as the same instance; an empty branch set is always a subset. Example:
                // checked {2,5} and branches {2} reuse it; branches {1,2} query {1,2} and union
                // with the changeset result.
                if (branchIds.IsSubsetOf(mBranchIdsCheckedForChangesets))
                {
                    mHiddenBranchIds = mHiddenBranchIdsForChangesetsCheck;
                    return;
                }

                mHiddenBranchIds =
                AttributeRealizationQuery.GetSourceObjectIdsInHashSetForAttribute(
                    mOrgId, mRepId,
                    mAttributeId.Value,
                    branchIds,
                    mStorageFiles);
                // UnionWith changes only the newly queried set, keeping hidden branches that were
                // found only through changesets.
                mHiddenBranchIds.UnionWith(mHiddenBranchIdsForChangesetsCheck);
            }

            internal void FilterBranches(List<BranchRow> branches)
            {
                if (mHiddenBranchIds == null)
                    return;

                for (int i = branches.Count - 1; i >= 0; i--)
                {
                    var branch = branches[i];
                    if (mHiddenBranchIds.Contains(branch.Id))
                        branches.RemoveAt(i);
                }
            }

            /// <summary>
            /// Returns false when no hidden set was computed, whether the attribute id was -1 or
            /// the branch step never ran.
            /// </summary>
            internal bool IsBranchHidden(int brId)
            {
                if (mHiddenBranchIds == null)
                    return false;

                return mHiddenBranchIds.Contains(brId);
            }
        }
    }
}
