/*
 * Three-way merges the expansion rules of an xlink from base, source and destination, with each
 * contributor's rules held in a dictionary keyed by their Branch guid. Both public methods build
 * that MergeInfo and return an empty list when no contributor has rules. Otherwise they add one
 * non-user-defined working-branch rule, then merge user-defined rules, destination first and
 * source second. AddRule removes each added rule's branch from all three dictionaries, so every
 * later step only sees branches not yet resolved, which makes the order of these steps matter.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    public static class ExpansionRulesMergeResolver
    {
        public static IList<ExpansionRule> MergeExpansionRulesFromWritableXlinkConflict(
            RepositorySpec parentRepSpec,
            RepositorySpec xlinkRepSpec,
            string xlinkPath,
            WritableXlinkConflict wConflict,
            BranchInfo workingBrInfo)
        {
            MergeInfo info = GetMergeInfo(wConflict);
            LogInfo xlinkInfo = GetLogInfo(parentRepSpec, xlinkRepSpec, xlinkPath);
            // A null workingBrInfo becomes Guid.Empty, which makes AddWorkingRule add nothing.
            return MergeRules(info, (workingBrInfo == null) ? Guid.Empty : workingBrInfo.GUID, xlinkInfo);
        }

        /// <summary>
        /// Here the working rule is not merged three ways: the first non-user-defined rule of
        /// headXlink is added as it stands, which also removes its branch before the user-defined
        /// merge.
        /// </summary>
        public static IList<ExpansionRule> MergeExpansionRulesFromGameUiCheckin(
            RepositorySpec parentRepSpec,
            RepositorySpec xlinkRepSpec,
            string xlinkPath,
            Xlink baseXlink,
            Xlink editionXlink,
            Xlink headXlink)
        {
            MergeInfo info = new MergeInfo();
            info.BaseInfo = GetContributorInfo(baseXlink);
            info.SrcInfo = GetContributorInfo(editionXlink);
            info.DstInfo = GetContributorInfo(headXlink);

            LogInfo xlinkInfo = GetLogInfo(parentRepSpec, xlinkRepSpec, xlinkPath);

            IList<ExpansionRule> rules = new List<ExpansionRule>();

            if (IsEmpty(info))
                return rules;

            AddRule(GetWorkingBranchRule(headXlink.ExpansionRules), false, rules, info);

            MergeUserDefinedRules(info, rules, xlinkInfo);

            return rules;
        }

        /// <summary>
        /// Null when the list is null or every rule is user-defined.
        /// </summary>
        private static ExpansionRule GetWorkingBranchRule(IList<ExpansionRule> expansionRules)
        {
            if (expansionRules == null)
                return null;

            foreach (ExpansionRule rule in expansionRules)
            {
                if (!rule.bIsUserDefined)
                    return rule;
            }

            return null;
        }

        /// <summary>
        /// Rules count as the same when TargetBranch and Branch match; the user-defined flag is
        /// ignored, and two nulls match through ReferenceEquals.
        /// </summary>
        private static bool IsSameRule(ExpansionRule rule1, ExpansionRule rule2)
        {
            if (ReferenceEquals(rule1, rule2))
                return true;

            if (rule1 == null || rule2 == null)
                return false;

            if (rule1.TargetBranch != rule2.TargetBranch)
                return false;

            return (rule1.Branch == rule2.Branch);
        }

        private static IList<ExpansionRule> MergeRules(
            MergeInfo info, Guid workingBranch, LogInfo logInfo)
        {
            IList<ExpansionRule> rules = new List<ExpansionRule>();

            if (IsEmpty(info))
                return rules;

            AddWorkingRule(info, rules, workingBranch, logInfo);

            MergeUserDefinedRules(info, rules, logInfo);

            return rules;
        }

        /// <summary>
        /// True only when none of the three contributors has any rule.
        /// </summary>
        private static bool IsEmpty(MergeInfo info)
        {
            if (info.BaseInfo.RulesByBrGuid.Count > 0)
                return false;

            if (info.SrcInfo.RulesByBrGuid.Count > 0)
                return false;

            if (info.DstInfo.RulesByBrGuid.Count > 0)
                return false;

            return true;
        }

        /// <summary>
        /// Because AddRule removes each merged branch, the second pass over source rules only sees
        /// branches the destination did not resolve, and in a two-sided conflict the destination
        /// rule is rule1.
        /// </summary>
        private static void MergeUserDefinedRules(
            MergeInfo info, IList<ExpansionRule> resultRules, LogInfo logInfo)
        {
            MergeContributorRules(info, resultRules, info.DstInfo.RulesByBrGuid, info.SrcInfo.RulesByBrGuid, logInfo);
            MergeContributorRules(info, resultRules, info.SrcInfo.RulesByBrGuid, info.DstInfo.RulesByBrGuid, logInfo);
        }

        private static void MergeContributorRules(
            MergeInfo info,
            IList<ExpansionRule> resultRules,
            Dictionary<Guid, ExpansionRule> contributor1Rules,
            Dictionary<Guid, ExpansionRule> contributor2Rules,
            LogInfo logInfo)
        {
            // Copied to a list first because AddRule removes entries from this same dictionary
            // while the loop runs.
            IList<ExpansionRule> contributor1RuleValues = new List<ExpansionRule>(contributor1Rules.Values);
            foreach(ExpansionRule contributor1Rule in contributor1RuleValues)
            {
                // Rules that are not user-defined are left to the working-branch step and skipped
                // here.
                if (!contributor1Rule.bIsUserDefined)
                    continue;

                ExpansionRule contributor2Rule;

                if (!contributor2Rules.TryGetValue(contributor1Rule.Branch, out contributor2Rule))
                    contributor2Rule = null;

                ExpansionRule baseRule;

                if (!info.BaseInfo.RulesByBrGuid.TryGetValue(contributor1Rule.Branch, out baseRule))
                    baseRule = null;

                ExpansionRule mergedRule = MergeRule(
                    contributor1Rule, contributor2Rule, baseRule, logInfo);

                AddRule(mergedRule, true, resultRules, info);
            }
        }

        /// <summary>
        /// Works per branch. With no base, a rule on only one side wins and equal rules collapse to
        /// one. With a base, a side equal to base yields to the other side, and a missing side
        /// while the other equals base returns null, so the rule is dropped. Example: base A→X, dst
        /// A→X, src A→Y gives A→Y; base A→X, dst missing, src A→X gives null. Only rules that
        /// differ on both sides reach GetRuleForConflict.
        /// </summary>
        private static ExpansionRule MergeRule(
            ExpansionRule contributor1Rule,
            ExpansionRule contributor2Rule,
            ExpansionRule baseRule,
            LogInfo logInfo)
        {
            if (contributor1Rule == null && contributor2Rule == null)
                return null;

            if (baseRule == null)
            {
                if (contributor1Rule == null)
                    return contributor2Rule;

                if (contributor2Rule == null)
                    return contributor1Rule;

                if (IsSameRule(contributor2Rule, contributor1Rule))
                    return contributor1Rule;

                return GetRuleForConflict(contributor1Rule, contributor2Rule, logInfo);
            }

            if (contributor1Rule == null)
            {
                if (IsSameRule(contributor2Rule, baseRule))
                    return null;

                return contributor2Rule;
            }

            if (contributor2Rule == null)
            {
                if (IsSameRule(contributor1Rule, baseRule))
                    return null;

                return contributor1Rule;
            }

            if (IsSameRule(contributor2Rule, contributor1Rule))
                return contributor1Rule;

            if (IsSameRule(contributor1Rule, baseRule))
                return contributor2Rule;

            if (IsSameRule(contributor2Rule, baseRule))
                return contributor1Rule;

            return GetRuleForConflict(contributor1Rule, contributor2Rule, logInfo);
        }

        private static ExpansionRule GetRuleForConflict(
            ExpansionRule rule1, ExpansionRule rule2, LogInfo logInfo)
        {
            // When exactly one rule is user-defined, the other rule wins; otherwise rule1 is kept
            // and the clash is only logged.
            if (rule1.bIsUserDefined != rule2.bIsUserDefined)
            {
                if (rule1.bIsUserDefined)
                    return rule2;

                return rule1;
            }

            LogConflict(rule1, rule2, logInfo);
            return rule1;
        }

        private static void LogConflict(
            ExpansionRule cont1Rule, ExpansionRule cont2Rule, LogInfo logInfo)
        {
            // Placeholder {2} is rule1's target, the one kept; {4} is the parent repository and
            // {5} the xlink repository.
            mLog.WarnFormat(
                "On '{0}', the branch 'br:{1}@{4}' has 2 expansion rules: " +
                "'br:{2}@{5}' and 'br:{3}@{5}'. The current expansion branch ('br:{2}@{5}') is preserved as valid expansion rule.",
                logInfo.XlinkPath, cont1Rule.Branch, cont1Rule.TargetBranch, cont2Rule.TargetBranch,
                logInfo.ParentRepSpec, logInfo.XlinkRepSpec);
        }
     
        /// <summary>
        /// A null rule adds nothing and removes no keys. When the flag must change, it is set on
        /// the result of Clone and that object is added. Removing rule.Branch from all three
        /// dictionaries marks the branch resolved for later steps.
        /// </summary>
        private static void AddRule(
            ExpansionRule rule,
            bool bIsUserDefined,
            IList<ExpansionRule> rules,
            MergeInfo info)
        {
            if (rule == null)
                return;

            if (rule.bIsUserDefined != bIsUserDefined)
            {
                rule = rule.Clone();
                rule.bIsUserDefined = bIsUserDefined;
            }

            info.BaseInfo.RulesByBrGuid.Remove(rule.Branch);
            info.SrcInfo.RulesByBrGuid.Remove(rule.Branch);
            info.DstInfo.RulesByBrGuid.Remove(rule.Branch);

            rules.Add(rule);
        }

        private static void AddWorkingRule(
            MergeInfo info,
            IList<ExpansionRule> rules,
            Guid workingBranch,
            LogInfo logInfo)
        {
            // Guid.Empty means no working branch, so no working rule is added.
            if (workingBranch == Guid.Empty)
                return;

            ExpansionRule dstBranchRule;

            if (!info.DstInfo.RulesByBrGuid.TryGetValue(workingBranch, out dstBranchRule))
                dstBranchRule = null;

            ExpansionRule srcBranchRule;

            if (!info.SrcInfo.RulesByBrGuid.TryGetValue(workingBranch, out srcBranchRule))
                srcBranchRule = null;

            ExpansionRule baseBranchRule;

            if (!info.BaseInfo.RulesByBrGuid.TryGetValue(workingBranch, out baseBranchRule))
                baseBranchRule = null;

            // Destination is passed as the first contributor, so it is rule1 if the two sides
            // conflict.
            ExpansionRule wkRule = MergeRule(dstBranchRule, srcBranchRule, baseBranchRule, logInfo);

            // If the merge drops the rule while base had a non-user-defined one, the base rule is
            // kept.
            if (wkRule == null && baseBranchRule != null && !baseBranchRule.bIsUserDefined)
                wkRule = baseBranchRule;

            AddRule(wkRule, false, rules, info);
        }

        private static MergeInfo GetMergeInfo(WritableXlinkConflict wConflict)
        {
            MergeInfo info = new MergeInfo();

            info.BaseInfo = GetContributorInfo(wConflict.Src.BaseXlink);
            info.SrcInfo = GetContributorInfo(wConflict.Src.Xlink);

            // With no destination xlink, the destination contributor is built from the base xlink,
            // so only source changes differ from base.
            info.DstInfo = GetContributorInfo((wConflict.Dst == null) ?
                wConflict.Src.BaseXlink : wConflict.Dst.Xlink);

            return info;
        }

        private static LogInfo GetLogInfo(
            RepositorySpec parentRepSpec, RepositorySpec xlinkRepSpec, string xlinkPath)
        {
            LogInfo logInfo = new LogInfo();
            logInfo.ParentRepSpec = parentRepSpec;
            logInfo.XlinkRepSpec = xlinkRepSpec;
            logInfo.XlinkPath = xlinkPath;
            return logInfo;
        }

        /// <summary>
        /// A null xlink or a null or empty rule list gives an empty dictionary; if two rules share
        /// a Branch guid the later one wins.
        /// </summary>
        private static ContributorInfo GetContributorInfo(Xlink xlink)
        {
            ContributorInfo info = new ContributorInfo();

            if (xlink == null || xlink.ExpansionRules == null || xlink.ExpansionRules.Count == 0)
                return info;

            foreach (ExpansionRule rule in xlink.ExpansionRules)
            {
                info.RulesByBrGuid[rule.Branch] = rule;
            }

            return info;
        }

        private static readonly ILog mLog = LogManager.GetLogger("Merge");

        private class MergeInfo
        {
            internal ContributorInfo BaseInfo;
            internal ContributorInfo SrcInfo;
            internal ContributorInfo DstInfo;
        }

        private class LogInfo
        {
            internal RepositorySpec ParentRepSpec;
            internal RepositorySpec XlinkRepSpec;
            internal string XlinkPath;
        }

        private class ContributorInfo
        {
            internal Dictionary<Guid, ExpansionRule> RulesByBrGuid =
                new Dictionary<Guid, ExpansionRule>();
        }
    }
}
