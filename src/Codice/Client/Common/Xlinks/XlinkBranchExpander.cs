using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Xlinks
{
    /// <summary>
    /// Finds, or creates, the branch of an xlinked repository that changes made on a container
    /// branch go to through a writable xlink: the branch an expansion rule of the xlink names for
    /// the container branch, else the branch with the container branch's full name, else a new
    /// branch with that name starting at the xlinked changeset.
    /// </summary>
    public static class XlinkBranchExpander
    {
        public interface IGetBranchInfo
        {
            BranchInfo ByGuid(RepId repId, Guid branchGuid);
            BranchInfo ById(RepId repId, long branchId);
            BranchInfo ByName(RepId repId, string fullBranchName);
        }

        public interface ICreateBranch
        {
            BranchInfo Create(BranchInfo branchInfo);
        }

        /// <summary>
        /// Takes the rule from a container branch to the branch found or created for it.
        /// </summary>
        public interface IExpansionRulesUpdater
        {
            void UpdateExpansionRule(string xlinkCmPath, ExpansionRule newRule);
        }

        public interface IGetChangesetInfo
        {
            ChangesetInfo GetChangesetById(RepId repId, long changesetId);
            ChangesetInfo GetParentChangesetForBranch(RepId repId, long branchId);
        }

        /// <summary>
        /// branchNameRegex, when not empty, limits the expansion to container branches whose
        /// name matches it; other branches get null. Only with bCreateIfMissing is a missing
        /// branch created (MergeTo relies on getting one); else it is only looked up. When a
        /// branch is found or created, and rulesUpdater is given, the rule from the container
        /// branch to it is handed to it (with no path: the expander is given none).
        /// </summary>
        public static BranchInfo GetXlinkExpansionBranchInfo(
            RepositoryInfo xlinkRepInfo,
            string branchNameRegex,
            Xlink xlink,
            long xlinkCsetId,
            BranchInfo containerBranch,
            BranchInfo containerRuleBranch,
            bool bCreateIfMissing,
            IExpansionRulesUpdater rulesUpdater,
            IGetBranchInfo getBranchInfo,
            ICreateBranch createBranch,
            IGetChangesetInfo getChangesetInfo)
        {
            if (!string.IsNullOrEmpty(branchNameRegex)
                && !Regex.IsMatch(containerBranch.Name, branchNameRegex))
                return null;

            RepId xlinkRepId = xlinkRepInfo.Id;

            BranchInfo result = FindRuleTarget(
                xlinkRepId, xlink, containerRuleBranch, getBranchInfo);

            if (result == null)
                result = getBranchInfo.ByName(xlinkRepId, containerBranch.Name);

            if (result == null && bCreateIfMissing)
                result = CreateExpansionBranch(
                    xlinkRepId, containerBranch.Name, xlinkCsetId,
                    getBranchInfo, createBranch, getChangesetInfo);

            if (result != null && rulesUpdater != null)
                rulesUpdater.UpdateExpansionRule(
                    string.Empty, BuildRule(containerRuleBranch.GUID, result.GUID));

            return result;
        }

        static BranchInfo FindRuleTarget(
            RepId xlinkRepId,
            Xlink xlink,
            BranchInfo containerRuleBranch,
            IGetBranchInfo getBranchInfo)
        {
            if (xlink.ExpansionRules == null || containerRuleBranch == null)
                return null;

            foreach (ExpansionRule rule in xlink.ExpansionRules)
            {
                if (rule.Branch != containerRuleBranch.GUID)
                    continue;

                return getBranchInfo.ByGuid(xlinkRepId, rule.TargetBranch);
            }

            return null;
        }

        /// <summary>
        /// The new branch starts at the xlinked changeset, with the last level of the container
        /// branch's name, under the branch of the linked repository named like the container's
        /// parent, or else under the branch of the xlinked changeset.
        /// </summary>
        static BranchInfo CreateExpansionBranch(
            RepId xlinkRepId,
            string fullBranchName,
            long xlinkCsetId,
            IGetBranchInfo getBranchInfo,
            ICreateBranch createBranch,
            IGetChangesetInfo getChangesetInfo)
        {
            ChangesetInfo xlinkCset = getChangesetInfo.GetChangesetById(xlinkRepId, xlinkCsetId);

            if (xlinkCset == null)
                throw new CmException("CS_NOT_FOUND", xlinkCsetId);

            int lastSeparator = fullBranchName.LastIndexOf('/');

            BranchInfo parent = lastSeparator > 0
                ? getBranchInfo.ByName(xlinkRepId, fullBranchName.Substring(0, lastSeparator))
                : null;

            BranchInfo newBranch = new BranchInfo();
            newBranch.RepId = xlinkRepId;
            newBranch.Name = fullBranchName.Substring(lastSeparator + 1);
            newBranch.ParentBranch = parent != null ? parent.Id : xlinkCset.BranchId;
            newBranch.Changeset = xlinkCsetId;

            return createBranch.Create(newBranch);
        }

        static ExpansionRule BuildRule(Guid containerBranch, Guid targetBranch)
        {
            ExpansionRule result = new ExpansionRule();
            result.Branch = containerBranch;
            result.TargetBranch = targetBranch;
            return result;
        }
    }
}
