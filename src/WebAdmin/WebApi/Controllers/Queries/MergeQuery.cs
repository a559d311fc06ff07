/*
 * Lists the merges that took a given changeset as their source, turning each merge link returned
 * by a server query into a MergeInfoModel. BuildMergeModel looks up the main branch and, when
 * needed, the source branch name, then queries merge links whose source changeset matches. It
 * keeps only links whose name TryGetMergeLinkType maps to a known MergeLinkType and whose
 * destination is a ChangesetExtendedInfo. Other links are skipped without error.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;
using PlasticPipe.Server;
using System;
using System.Collections.Generic;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public static class MergeQuery
    {
        public static MergeInfoModel[] BuildMergeModel(
            string organization,
            RepId repId,
            ChangesetInfo changesetInfo,
            SEID seid,
            PlasticMethodCall methodCall,
            string sourceBranchName)
        {
            // A null changeset returns an empty array before any server lookup runs.
            if (changesetInfo == null)
                return [];

            BranchInfo mainBranch = ObjectFinder.FindMainBranch(organization, repId, seid, methodCall);
            // A caller-supplied name is kept; otherwise the name is looked up from the changeset's
            // branch id and stays null if no branch is found.
            sourceBranchName ??= ObjectFinder.FindBranch(organization, repId, changesetInfo.BranchId, seid, methodCall)?.Name;

            Query query = new() 
            { 
                ObjectType = EnumQueryObjectType.Merge,
                Conditions = new Predicate("=", changesetInfo.ChangesetId) { FieldType = EnumQueryAttributeType.MergeSrcChangeset } 
            };
            IEnumerable<MergeLinkRealizationInfo> mergeLinkRealizationInfos = ObjectFinder.FindObjects<MergeLinkRealizationInfo>(organization, repId, query, seid, methodCall);

            List<MergeInfoModel> mergeInfoModels = new();
            foreach (MergeLinkRealizationInfo mergeLinkRealizationInfo in mergeLinkRealizationInfos)
            {
                if (!TryGetMergeLinkType(mergeLinkRealizationInfo.LinkName, out MergeLinkType mergeLinkType))
                    continue;

                if (mergeLinkRealizationInfo.DestinationObject is not ChangesetExtendedInfo mergeChangesetInfo)
                    continue;

                // The base is optional: a missing or non-changeset base gives the model a null
                // base id.
                ChangesetExtendedInfo baseChangesetExtendedInfo = mergeLinkRealizationInfo.BaseObject as ChangesetExtendedInfo;

                mergeInfoModels.Add(new MergeInfoModel(
                    changesetInfo.Id,
                    changesetInfo.BranchId,
                    sourceBranchName,
                    mergeChangesetInfo.Id,
                    mergeChangesetInfo.BranchId,
                    mergeChangesetInfo.BranchName,
                    mergeChangesetInfo.BranchId == mainBranch.BranchId,
                    mergeChangesetInfo.UtcTimeStamp,
                    mergeChangesetInfo.Owner.Data,
                    mergeChangesetInfo.Comment,
                    mergeLinkType,
                    baseChangesetExtendedInfo?.Id));
            }
            return mergeInfoModels.ToArray();
        }

        private static bool TryGetMergeLinkType(string linkName, out MergeLinkType mergeLinkType)
        {
            // The out value must be set on every path, so Merge is the value left behind when
            // false is returned.
            mergeLinkType = MergeLinkType.Merge;
            // Link names the parser does not recognize return false, and the caller skips that
            // link.
            if (!MergeLinkNames.TryGetMergeType(linkName, out MergeType mergeType))
                return false;

            switch (mergeType)
            {
                case MergeType.Merge:
                    mergeLinkType = MergeLinkType.Merge;
                    return true;
                case MergeType.Cherrypicking:
                    mergeLinkType = MergeLinkType.Cherrypicking;
                    return true;
                case MergeType.IntervalCherrypick:
                    mergeLinkType = MergeLinkType.IntervalCherrypick;
                    return true;
                case MergeType.CherrypickSubtractive:
                    mergeLinkType = MergeLinkType.CherrypickSubtractive;
                    return true;
                case MergeType.IntervalCherrypickSubtractive:
                    mergeLinkType = MergeLinkType.IntervalCherrypickSubtractive;
                    return true;
                // Any MergeType not listed above also returns false, so it is left out of the
                // result.
                default: 
                    return false;
            }
        }
    }
}
