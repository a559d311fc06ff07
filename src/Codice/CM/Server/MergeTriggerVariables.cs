/*
 * Fills a dictionary of PLASTIC_MERGE_* trigger variables describing one merge. These cover its
 * type, strategy and flags, the source, destination and base as changeset specs, the destination
 * branch name and the labels on the source changeset. Lookups go through IContributorExtendedInfo
 * in batches. GetIndexedChangesets fetches all needed changesets in one call, then
 * GetIndexedBranches fetches their branches plus any destination branch, and both results are
 * indexed by id. The spec and branch-name builders only read these two dictionaries, returning an
 * empty string when an id is -1 or was not returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Codice.CM.Server
{
    /// <summary>
    /// Keeps no state: every value is recomputed per call from the arguments, and all data access
    /// goes through the IContributorExtendedInfo passed in.
    /// </summary>
    public static class MergeTriggerVariables
    {
        /// <summary>
        /// Adds eleven keys with IDictionary.Add, so variables must not already hold any of them;
        /// the common dictionary types throw ArgumentException on a duplicate key. source must be
        /// non-null, but result may be null. Every use of result goes through IsAncestorCalculated
        /// or HasConflicts, which treat null as no ancestors and no conflicts.
        /// </summary>
        public static void FillMergeVariables(
            uint orgId,
            Codice.CM.Common.MergeSource source,
            Codice.CM.Common.MergeResult result,
            IDictionary variables,
            Guid trId,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            variables.Add("PLASTIC_MERGE_TYPE", GetMergeType(source.mergeOptions));
            // Changesets must be indexed first, because the branch ids to fetch are read from the
            // changeset infos.
            Dictionary<long, Codice.CM.Common.ChangesetInfo> indexedCsets
                = GetIndexedChangesets(orgId, source, result, trId, contributorExtendedInfo);

            Dictionary<long, Codice.CM.Common.BranchInfo> indexedBranches
                = GetIndexedBranches(orgId, source, indexedCsets, trId, contributorExtendedInfo);

            variables.Add("PLASTIC_MERGE_SOURCE",
                GetMergeSourceContributor(orgId, source, result, indexedCsets, indexedBranches, contributorExtendedInfo));

            variables.Add("PLASTIC_MERGE_DESTINATION",
                GetMergeDestinationContributor(orgId, source, indexedCsets, indexedBranches, contributorExtendedInfo));

            variables.Add("PLASTIC_MERGE_DESTINATION_BRANCH",
                GetMergeDestinationBranch(source, indexedCsets, indexedBranches, contributorExtendedInfo));

            variables.Add("PLASTIC_MERGE_BASE",
                GetMergeAncestors(orgId, source, result, indexedCsets, indexedBranches, contributorExtendedInfo));

            variables.Add("PLASTIC_MERGE_HAS_CONFLICTS", GetHasConflicts(result));
            variables.Add("PLASTIC_MERGE_HAS_WK_CHANGES", GetHasWkChanges(source));
            variables.Add("PLASTIC_MERGE_STRATEGY", GetStrategy(source));
            variables.Add("PLASTIC_MERGE_IS_FORCED", GetIsForced(source));

            variables.Add("PLASTIC_MERGE_SOURCE_LABELS", GetMergeSourceLabels(orgId, source, trId, contributorExtendedInfo));
            variables.Add("PLASTIC_MERGE_IS_MERGE_TO", GetIsMergeTo(source));
        }

        /// <summary>
        /// Checks Merge, then Subtractive, then Cherrypick, and the first one set wins; Interval
        /// only refines the last two. For example, Subtractive|Interval gives IntervalSubtractive,
        /// while Merge|Subtractive gives Merge. No matching flag gives an empty string.
        /// </summary>
        static string GetMergeType(Codice.CM.Common.MergeOptions options)
        {
            if (IsMergeOptionSet(options, Codice.CM.Common.MergeOptions.Merge))
                return "Merge";

            if (IsMergeOptionSet(options, Codice.CM.Common.MergeOptions.Subtractive))
            {
                if (!IsMergeOptionSet(options, Codice.CM.Common.MergeOptions.Interval))
                    return "Subtractive";

                return "IntervalSubtractive";
            }

            if (IsMergeOptionSet(options, Codice.CM.Common.MergeOptions.Cherrypick))
            {
                if (!IsMergeOptionSet(options, Codice.CM.Common.MergeOptions.Interval))
                    return "Cherrypick";

                return "IntervalCherrypick";
            }

            return string.Empty;
        }

        /// <summary>
        /// For a subtractive merge with calculated ancestors, the first ancestor is reported as the
        /// source. In that case GetMergeAncestors reports srcCsetId as the base, so the two roles
        /// are swapped. Otherwise srcCsetId is used.
        /// </summary>
        static string GetMergeSourceContributor(
            uint orgId,
            Codice.CM.Common.MergeSource source,
            Codice.CM.Common.MergeResult result,
            Dictionary<long, Codice.CM.Common.ChangesetInfo> indexedCsets,
            Dictionary<long, Codice.CM.Common.BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (IsMergeOptionSet(source.mergeOptions, Codice.CM.Common.MergeOptions.Subtractive)
                && IsAncestorCalculated(result))
            {
                return GetChangesetSpecFromCsetId(
                    orgId, source.repInfo, result.AncestorCsetIds[0],
                    indexedCsets, indexedBranches, contributorExtendedInfo);
            }

            return GetChangesetSpecFromCsetId(
                orgId, source.repInfo, source.srcCsetId,
                indexedCsets, indexedBranches, contributorExtendedInfo);
        }

        /// <summary>
        /// A positive dstBrId means the merge targets a branch, so the spec uses the changeset
        /// stored on that branch's info instead of dstCsetId. GetIsMergeTo and GetInvolvedCsetIds
        /// use the same test.
        /// </summary>
        static string GetMergeDestinationContributor(
            uint orgId,
            Codice.CM.Common.MergeSource source,
            Dictionary<long, Codice.CM.Common.ChangesetInfo> indexedCsets,
            Dictionary<long, Codice.CM.Common.BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (source.dstBrId > 0)
            {
                return GetChangesetSpecFromBrId(
                    orgId, source.repInfo, source.dstBrId,
                    indexedBranches, contributorExtendedInfo);
            }

            return GetChangesetSpecFromCsetId(
                orgId, source.repInfo, source.dstCsetId,
                indexedCsets, indexedBranches, contributorExtendedInfo);
        }

        /// <summary>
        /// Uses the same branch-or-changeset choice as GetMergeDestinationContributor, so both
        /// variables describe the same destination.
        /// </summary>
        static string GetMergeDestinationBranch(
            Codice.CM.Common.MergeSource source,
            Dictionary<long, Codice.CM.Common.ChangesetInfo> indexedCsets,
            Dictionary<long, Codice.CM.Common.BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (source.dstBrId > 0)
            {
                return GetBranchNameFromBrId(
                    source.repInfo, source.dstBrId,
                    indexedBranches, contributorExtendedInfo);
            }

            return GetBranchNameFromCsetId(
                source.repInfo, source.dstCsetId,
                indexedCsets, indexedBranches, contributorExtendedInfo);
        }

        /// <summary>
        /// Picks the base in this order. Without calculated ancestors, it uses the source's
        /// ancestorCsetId, or an empty string when that is -1. For a subtractive merge, it uses
        /// srcCsetId. With one ancestor, it uses that ancestor's spec. With several, it joins their
        /// specs by semicolons, skipping any that do not resolve: for ancestors 10 and 11 where
        /// only 10 resolves, the value is just the spec of 10.
        /// </summary>
        static string GetMergeAncestors(
            uint orgId,
            Codice.CM.Common.MergeSource source,
            Codice.CM.Common.MergeResult result,
            Dictionary<long, Codice.CM.Common.ChangesetInfo> indexedCsets,
            Dictionary<long, Codice.CM.Common.BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (!IsAncestorCalculated(result))
            {
                if (source.ancestorCsetId == -1)
                    return string.Empty;

                return GetChangesetSpecFromCsetId(
                    orgId, source.repInfo, source.ancestorCsetId,
                    indexedCsets, indexedBranches, contributorExtendedInfo);
            }

            if (IsMergeOptionSet(source.mergeOptions, Codice.CM.Common.MergeOptions.Subtractive))
            {
                return GetChangesetSpecFromCsetId(
                    orgId, source.repInfo, source.srcCsetId,
                    indexedCsets, indexedBranches, contributorExtendedInfo);
            }

            if (result.AncestorCsetIds.Length == 1)
            {
                return GetChangesetSpecFromCsetId(
                    orgId, source.repInfo, result.AncestorCsetIds[0],
                    indexedCsets, indexedBranches, contributorExtendedInfo);
            }

            // Each resolved spec is followed by ';' and the last one is trimmed below. If none
            // resolved, the builder stays empty and an empty string is returned before any
            // trimming.
            StringBuilder ancestors = new StringBuilder();

            for (int i = 0; i < result.AncestorCsetIds.Length; i++)
            {
                var ancStr = GetChangesetSpecFromCsetId(
                    orgId, source.repInfo, result.AncestorCsetIds[i],
                    indexedCsets, indexedBranches, contributorExtendedInfo);

                if (!string.IsNullOrEmpty(ancStr))
                    ancestors.Append(ancStr).Append(';');
            }

            if (ancestors.Length == 0)
                return string.Empty;

            // remove the trailing ;
            ancestors.Remove(ancestors.Length - 1, 1);
            return ancestors.ToString();
        }

        static string GetHasConflicts(Codice.CM.Common.MergeResult result)
        {
            return GetBooleanStr(HasConflicts(result));
        }

        static string GetHasWkChanges(Codice.CM.Common.MergeSource source)
        {
            return GetBooleanStr(HasWkChanges(source));
        }

        /// <summary>
        /// Recursive wins over Manual, which wins over Weight; none set gives an empty string.
        /// </summary>
        static string GetStrategy(Codice.CM.Common.MergeSource source)
        {
            if (IsMergeOptionSet(source.mergeOptions, Codice.CM.Common.MergeOptions.Recursive))
                return "Recursive";

            if (IsMergeOptionSet(source.mergeOptions, Codice.CM.Common.MergeOptions.Manual))
                return "Manual";

            if (IsMergeOptionSet(source.mergeOptions, Codice.CM.Common.MergeOptions.Weight))
                return "Weight";

            return string.Empty;
        }

        static string GetIsForced(Codice.CM.Common.MergeSource source)
        {
            return GetBooleanStr(IsMergeOptionSet(source.mergeOptions, Codice.CM.Common.MergeOptions.Forced));
        }

        /// <summary>
        /// Uses the same positive-dstBrId test that picks the destination, so this is true exactly
        /// when the destination was resolved from a branch.
        /// </summary>
        static string GetIsMergeTo(Codice.CM.Common.MergeSource source)
        {
            return GetBooleanStr(source.dstBrId > 0);
        }

        static string GetBooleanStr(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// Fetches every label in the repository and keeps those whose changeset equals srcCsetId,
        /// joined by ';' in the order the list returns them. For source changeset 42 with labels A
        /// and B on 42 and C on 40, the result is A;B. It always uses srcCsetId, even in the
        /// subtractive case where the source variable shows an ancestor.
        /// </summary>
        static string GetMergeSourceLabels(
            uint orgId,
            Codice.CM.Common.MergeSource source,
            Guid trId,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (source.srcCsetId == -1)
                return string.Empty;
            List<Codice.CM.Common.MarkerInfo> labels = contributorExtendedInfo.GetLabels(orgId, source.repInfo.Id);

            if (labels == null || labels.Count == 0)
                return string.Empty;

            StringBuilder sourceLabels = new StringBuilder();

            foreach (Codice.CM.Common.MarkerInfo label in labels)
            {
                if (label.Changeset == source.srcCsetId)
                    sourceLabels.Append(label.Name).Append(';');
            }

            if (sourceLabels.Length == 0)
                return string.Empty;

            // remove last ';';
            sourceLabels.Remove(sourceLabels.Length - 1, 1);

            return sourceLabels.ToString();
        }

        /// <summary>
        /// Resolves a changeset id in two lookups: changeset to branch id, then branch id to branch
        /// info. An id of -1, a changeset not returned by GetChangesetsInfo, or a branch not
        /// returned by GetBranchInfos each give an empty string. Only ids gathered by
        /// GetInvolvedCsetIds can resolve, so any new caller needs its id added there.
        /// </summary>
        static string GetChangesetSpecFromCsetId(
            uint orgId,
            Codice.CM.Common.RepositoryInfo repInfo,
            long csId,
            Dictionary<long, Codice.CM.Common.ChangesetInfo> indexedCsets,
            Dictionary<long, Codice.CM.Common.BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (csId == -1)
                return string.Empty;

            Codice.CM.Common.ChangesetInfo csetinfo;

            if (!indexedCsets.TryGetValue(csId, out csetinfo))
                return string.Empty;

            Codice.CM.Common.BranchInfo brInfo;

            if (!indexedBranches.TryGetValue(csetinfo.BranchId, out brInfo))
                return string.Empty;

            return BuildCsetSpec(orgId, repInfo, csId, brInfo, contributorExtendedInfo);
        }

        /// <summary>
        /// The spec's changeset is the one stored on the branch info, not a changeset id from the
        /// merge source.
        /// </summary>
        static string GetChangesetSpecFromBrId(
            uint orgId,
            Codice.CM.Common.RepositoryInfo repInfo,
            long brId,
            Dictionary<long, Codice.CM.Common.BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (brId == -1)
                return string.Empty;

            Codice.CM.Common.BranchInfo brInfo;

            if (!indexedBranches.TryGetValue(brId, out brInfo))
                return string.Empty;

            return BuildCsetSpec(orgId, repInfo, brInfo.Changeset, brInfo, contributorExtendedInfo);
        }

        static string BuildCsetSpec(
            uint orgId,
            Codice.CM.Common.RepositoryInfo repInfo,
            long csId,
            Codice.CM.Common.BranchInfo br,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            return string.Format("cs:{0}@br:{1}@rep:{2}@repserver:{3}",
                csId,
                br.BranchName,
                repInfo.Name,
                contributorExtendedInfo.GetFullServerForOrganization(orgId));

        }

        /// <summary>
        /// Same two-step lookup as GetChangesetSpecFromCsetId, but returns only the branch name.
        /// </summary>
        static string GetBranchNameFromCsetId(
            Codice.CM.Common.RepositoryInfo repInfo,
            long csId,
            Dictionary<long, Codice.CM.Common.ChangesetInfo> indexedCsets,
            Dictionary<long, Codice.CM.Common.BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (csId == -1)
                return string.Empty;

            Codice.CM.Common.ChangesetInfo csetinfo;

            if (!indexedCsets.TryGetValue(csId, out csetinfo))
                return string.Empty;

            Codice.CM.Common.BranchInfo brInfo;

            if (!indexedBranches.TryGetValue(csetinfo.BranchId, out brInfo))
                return string.Empty;

            return brInfo.BranchName;
        }

        /// <summary>
        /// Reads the name from the prefetched branches; GetInvolvedBrIds adds a positive dstBrId to
        /// that set.
        /// </summary>
        static string GetBranchNameFromBrId(
            Codice.CM.Common.RepositoryInfo repInfo,
            long brId,
            Dictionary<long, Codice.CM.Common.BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (brId == -1)
                return string.Empty;

            Codice.CM.Common.BranchInfo brInfo;

            if (!indexedBranches.TryGetValue(brId, out brInfo))
                return string.Empty;

            return brInfo.BranchName;
        }

        /// <summary>
        /// Uses the indexer rather than Add, so a changeset returned twice overwrites the earlier
        /// entry instead of throwing. Ids missing from the returned list are not indexed and later
        /// resolve to empty strings.
        /// </summary>
        static Dictionary<long, Codice.CM.Common.ChangesetInfo> GetIndexedChangesets(
            uint orgId,
            Codice.CM.Common.MergeSource source,
            Codice.CM.Common.MergeResult result,
            Guid trId,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            // The id list can hold duplicates, for example when srcCsetId is also an ancestor.
            List<long> involvedCsetIds = GetInvolvedCsetIds(source, result);
            var csetInfos = contributorExtendedInfo.GetChangesetsInfo(orgId, source.repInfo.Id, involvedCsetIds);

            Dictionary<long, Codice.CM.Common.ChangesetInfo> indexedCsets = new Dictionary<long, Codice.CM.Common.ChangesetInfo>(csetInfos.Count);

            foreach (var item in csetInfos)
            {
                indexedCsets[item.ChangesetId] = item;
            }

            return indexedCsets;
        }

        /// <summary>
        /// Mirrors the fallbacks the builders use. It always includes srcCsetId, includes dstCsetId
        /// only when it is set and the destination is not a branch, and adds either the calculated
        /// ancestors or the source's ancestorCsetId unless that is -1. For src 42, dstBrId 7 and
        /// ancestors 30 and 31, the list is 42, 30, 31.
        /// </summary>
        static List<long> GetInvolvedCsetIds(
            Codice.CM.Common.MergeSource source,
            Codice.CM.Common.MergeResult result)
        {
            List<long> involvedCsetIds = new List<long>();

            involvedCsetIds.Add(source.srcCsetId);

            if (source.dstCsetId != -1)
                if (source.dstBrId <= 0)
                    involvedCsetIds.Add(source.dstCsetId);

            if (IsAncestorCalculated(result))
            {
                involvedCsetIds.AddRange(result.AncestorCsetIds);
                return involvedCsetIds;
            }

            if (source.ancestorCsetId == -1)
                return involvedCsetIds;

            involvedCsetIds.Add(source.ancestorCsetId);
            return involvedCsetIds;
        }

        /// <summary>
        /// Branches are fetched in one call with the transaction id, then indexed by Id through the
        /// indexer, so a repeated branch overwrites instead of throwing.
        /// </summary>
        static Dictionary<long, Codice.CM.Common.BranchInfo> GetIndexedBranches(
            uint orgId,
            Codice.CM.Common.MergeSource source,
            Dictionary<long, Codice.CM.Common.ChangesetInfo> indexedCsets,
            Guid trId,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            List<long> involvedBrIds = GetInvolvedBrIds(source, indexedCsets);

            var brInfos = contributorExtendedInfo.GetBranchInfos(
                orgId, source.repInfo.Id, involvedBrIds, trId);

            Dictionary<long, Codice.CM.Common.BranchInfo> indexedBrInfo
                = new Dictionary<long, Codice.CM.Common.BranchInfo>(brInfos.Count);

            foreach (var item in brInfos)
            {
                indexedBrInfo[item.Id] = item;
            }

            return indexedBrInfo;
        }

        /// <summary>
        /// The HashSet removes repeats, since several changesets can share a branch. The
        /// destination branch is added directly because its changeset is not among those fetched.
        /// </summary>
        static List<long> GetInvolvedBrIds(
            Codice.CM.Common.MergeSource source,
            Dictionary<long, Codice.CM.Common.ChangesetInfo> indexedCsets)
        {
            HashSet<long> involvedBranches = new HashSet<long>();

            if (source.dstBrId > 0)
                involvedBranches.Add(source.dstBrId);

            foreach (Codice.CM.Common.ChangesetInfo csetInfo in indexedCsets.Values)
            {
                involvedBranches.Add(csetInfo.BranchId);
            }

            return new List<long>(involvedBranches);
        }

        /// <summary>
        /// Counts file conflicts, read-only xlink conflicts and the directory conflicts returned by
        /// GetAllDirectoryConflictsWithoutXlinkConflicts. A null result or null conflicts give
        /// false.
        /// </summary>
        static bool HasConflicts(Codice.CM.Common.MergeResult result)
        {
            if (result == null || result.ResultConflicts == null)
                return false;

            if (result.ResultConflicts.FileConflicts.Count > 0)
                return true;

            if (result.ResultConflicts.ReadonlyXlinkConflicts.Count > 0)
                return true;

            // writable xlink conflicts are directory conflicts
            return result.ResultConflicts.GetAllDirectoryConflictsWithoutXlinkConflicts().Count > 0;
        }

        /// <summary>
        /// Any non-null wkChanges counts, whatever it contains.
        /// </summary>
        static bool HasWkChanges(Codice.CM.Common.MergeSource source)
        {
            return source.wkChanges != null;
        }

        /// <summary>
        /// True only when the result carries at least one ancestor changeset id. Callers read
        /// AncestorCsetIds[0] only after this check.
        /// </summary>
        static bool IsAncestorCalculated(Codice.CM.Common.MergeResult result)
        {
            return result != null && result.AncestorCsetIds != null && result.AncestorCsetIds.Length > 0;
        }

        /// <summary>
        /// All bits of optionToCheck must be set, so a value with only Subtractive set does not
        /// match a check for Subtractive|Interval.
        /// </summary>
        static bool IsMergeOptionSet(
            Codice.CM.Common.MergeOptions options,
            Codice.CM.Common.MergeOptions optionToCheck)
        {
            return (options & optionToCheck) == optionToCheck;
        }

        /// <summary>
        /// Supplies the data for every lookup here. The GetChangesetsInfo and GetBranchInfos
        /// results are read without a null check, so they must return a list, which may be shorter
        /// than requested.
        /// </summary>
        public interface IContributorExtendedInfo
        {
            List<Codice.CM.Common.ChangesetInfo> GetChangesetsInfo(uint orgId, Codice.CM.Common.RepId repId, List<long> csetIds);
            List<Codice.CM.Common.BranchInfo> GetBranchInfos(uint orgId, Codice.CM.Common.RepId repId, List<long> brIds, Guid trId);
            /// <summary>
            /// Returns all labels of the repository; a null or empty list gives an empty labels
            /// variable.
            /// </summary>
            List<Codice.CM.Common.MarkerInfo> GetLabels(uint orgId, Codice.CM.Common.RepId repId);
            /// <summary>
            /// Called once per built spec, so it can run several times in one FillMergeVariables
            /// call.
            /// </summary>
            string GetFullServerForOrganization(uint orgId);
        }
    }
}
