/*
 * Decides whether a merge from a source branch into a destination branch is allowed by an
 * organization's merge rules. CanTakePlace first keeps only the rules that are enabled, whose
 * repository pattern matches the repository name and whose "to" matching selects the destination
 * branch. It then checks each kept rule through CheckRule and returns the first result that is not
 * OK. AppliesToBranch matches a branch against a rule's matching by applied attribute, by full
 * branch name or by the last path segment of its name. Every lookup of attributes, code reviews
 * and merge requests goes through the supplied IMergeRuleOperations.
 */
using System;
using System.Linq;

using Codice.CM.Common;

namespace Codice.CM.Server.MergeRules
{
    public static class CheckMerge
    {
        /// <summary>
        /// OK is the only passing value; NotInitializedCorrectly is returned for missing arguments,
        /// and each other value names the kind of rule that refused the merge.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        public enum Result
        {
            OK = 0,
            NotReviewed = 1,
            NoMatch = 2,
            NotFromParent = 3,
            NotFromChildren = 4,
            NoMergeRequest = 5,
            NotInitializedCorrectly = 6
        }

        public static Result CanTakePlace(
            uint orgId,
            RepositoryInfo repInfo,
            BranchInfo src,
            BranchInfo dst,
            MergeRule[] rules,
            Guid trId,
            SEID user,
            string clientMachine,
            IMergeRuleOperations operations)
        {
            // Missing arguments are reported before any rule is looked at, so a call with a null
            // destination fails even when no rules exist.
            if (repInfo == null
                || src == null
                || dst == null
                || operations == null)
                return Result.NotInitializedCorrectly;

            // A null rule array means no restrictions; an empty array also ends in OK, because the
            // filter below keeps nothing.
            if (rules == null)
                return Result.OK;

            // A rule with IsEnabled unset counts as disabled, and a rule without a "to" matching
            // is dropped rather than applied to every destination. ToArray runs the whole filter,
            // including each AppliesToBranch lookup, before any rule is checked.
            var mergeRules = rules.Where(rule =>
                rule != null
                && rule.IsEnabled.GetValueOrDefault()
                && RepositoryPatternMatch.NameMatchesPattern(
                    repInfo.Name,
                    rule.RepositoriesPattern)
                && rule.MatchingTo != null
                && AppliesToBranch(
                    orgId,
                    dst,
                    rule.MatchingTo,
                    trId,
                    user,
                    clientMachine,
                    operations))
                .ToArray();

            // Rules are checked in array order and the first failure wins: if a review rule comes
            // first and fails, NotReviewed is returned even when a later parent rule would also
            // fail.
            foreach (var mergeRule in mergeRules)
            {
                Result result = CheckRule(
                    orgId,
                    mergeRule,
                    src,
                    dst,
                    trId,
                    user,
                    clientMachine,
                    operations);
                if (result != Result.OK)
                    return result;
            }

            return Result.OK;
        }

        /// <summary>
        /// Dispatches on the rule kind; a rule whose kind is null or unlisted falls through and
        /// passes. The parent and children rules ignore the "from" matching, and
        /// RestrictMergesToBranch never looks at the destination.
        /// </summary>
        static Result CheckRule(
            uint orgId,
            MergeRule mergeRule,
            BranchInfo src,
            BranchInfo dst,
            Guid trId,
            SEID user,
            string clientMachine,
            IMergeRuleOperations operations)
        {
            switch (mergeRule.Rule)
            {
                case MergeRule.RuleType.OnlyAllowMergesIfReviewed:
                    return OnlyAllowMergesIfReviewed(
                        orgId,
                        mergeRule.MatchingFrom,
                        src,
                        dst,
                        trId,
                        user,
                        clientMachine,
                        operations);
                case MergeRule.RuleType.OnlyAllowMergesWithMergeRequest:
                    return OnlyAllowMergesWithMergeRequest(
                        orgId,
                        mergeRule.MatchingFrom,
                        src,
                        dst,
                        trId,
                        user,
                        clientMachine,
                        operations);
                case MergeRule.RuleType.RestrictMergesToBranch:
                    return RestrictMergesToBranch(
                        orgId,
                        mergeRule.MatchingFrom,
                        src,
                        trId,
                        user,
                        clientMachine,
                        operations);
                case MergeRule.RuleType.OnlyAllowMergesFromParent:
                    return OnlyAllowMergesFromParent(src, dst);
                case MergeRule.RuleType.OnlyAllowMergesFromChildren:
                    return OnlyAllowMergesFromChildren(src, dst);
            }

            // There's no rule to check.

            return Result.OK;
        }

        /// <summary>
        /// Only source branches selected by "from" are constrained. Without merge requests for the
        /// organization, a resolved code review on the source branch is required. With them, the
        /// source-to-destination merge requests decide: an empty list falls back to the code review
        /// check, and otherwise there must be at least one open request, and every open request
        /// must have StatusId 1.
        /// </summary>
        static Result OnlyAllowMergesIfReviewed(
            uint orgId,
            MergeRule.Matching from,
            BranchInfo src,
            BranchInfo dst,
            Guid trId,
            SEID user,
            string clientMachine,
            IMergeRuleOperations operations)
        {
            if (from == null)
                return Result.OK;

            if (!AppliesToBranch(orgId, src, from, trId, user, clientMachine, operations))
                return Result.OK;

            if (!MergeRequestEnabledForOrganization.Get().IsEnabled(orgId))
            {
                if (!operations.HasResolvedCodeReview(
                    orgId, src.RepId, src.Id, trId, user, clientMachine))
                    return Result.NotReviewed;
                return Result.OK;
            }

            var mergeRequests = operations.GetMergeRequests(
                orgId, src.RepId, src.Id, dst.Id);
            // A null list is a refusal here, unlike an empty list, which still allows a code
            // review to pass the merge.
            if (mergeRequests == null)
                return Result.NotReviewed;

            if (mergeRequests.Count == 0)
            {
                if (!operations.HasResolvedCodeReview(
                    orgId, src.RepId, src.Id, trId, user, clientMachine))
                    return Result.NotReviewed;

                return Result.OK;
            }

            var openMergeRequests = mergeRequests.FindAll(
                mergeRequest => mergeRequest.MergeRequestStatus == MergeRequestStatus.Open);

            // Example: one request that is not Open gives NotReviewed even if the branch has a
            // resolved code review, because the review fallback only applies when there are no
            // requests at all.
            if (openMergeRequests.Count == 0)
                return Result.NotReviewed;

            if (!openMergeRequests.TrueForAll(
                mergeRequest => mergeRequest.StatusId == 1))
                return Result.NotReviewed;

            return Result.OK;
        }

        /// <summary>
        /// The organization check comes first, so this rule passes every merge while merge requests
        /// are off for the organization. Otherwise a source selected by "from" needs at least one
        /// open merge request to this destination; the request's StatusId is not checked.
        /// </summary>
        static Result OnlyAllowMergesWithMergeRequest(
            uint orgId,
            MergeRule.Matching from,
            BranchInfo src,
            BranchInfo dst,
            Guid trId,
            SEID user,
            string clientMachine,
            IMergeRuleOperations operations)
        {
            if (!MergeRequestEnabledForOrganization.Get().IsEnabled(orgId))
            {
                return Result.OK;
            }

            if (from == null)
                return Result.OK;

            if (!AppliesToBranch(orgId, src, from, trId, user, clientMachine, operations))
                return Result.OK;

            var mergeRequests = operations.GetMergeRequests(
                orgId, src.RepId, src.Id, dst.Id);
            if (mergeRequests == null)
                return Result.NoMergeRequest;

            if (mergeRequests.Count == 0)
                return Result.NoMergeRequest;

            var openMergeRequests = mergeRequests.FindAll(
                    mergeRequest => mergeRequest.MergeRequestStatus == MergeRequestStatus.Open);

            if (openMergeRequests.Count == 0)
                return Result.NoMergeRequest;

            return Result.OK;
        }

        /// <summary>
        /// Unlike the other "from" checks, a source that does not match is refused with NoMatch, so
        /// only sources selected by "from" may merge into the rule's destinations; a missing "from"
        /// lets any source through.
        /// </summary>
        static Result RestrictMergesToBranch(
            uint orgId,
            MergeRule.Matching from,
            BranchInfo src,
            Guid trId,
            SEID user,
            string clientMachine,
            IMergeRuleOperations operations)
        {
            if (from == null)
                return Result.OK;

            if (!AppliesToBranch(orgId, src, from, trId, user, clientMachine, operations))
                return Result.NoMatch;

            return Result.OK;
        }

        /// <summary>
        /// Compares the destination's ParentBranchId with the source's BranchId: dst.ParentBranchId
        /// 10 and src.BranchId 10 passes, anything else gives NotFromParent.
        /// </summary>
        static Result OnlyAllowMergesFromParent(BranchInfo src, BranchInfo dst)
        {
            if (dst.ParentBranchId != src.BranchId)
                return Result.NotFromParent;

            return Result.OK;
        }

        /// <summary>
        /// Mirror of the parent check: the source's ParentBranchId must equal the destination's
        /// BranchId.
        /// </summary>
        static Result OnlyAllowMergesFromChildren(BranchInfo src, BranchInfo dst)
        {
            if (src.ParentBranchId != dst.BranchId)
                return Result.NotFromChildren;

            return Result.OK;
        }

        /// <summary>
        /// Tries three tests in order and stops at the first hit: applied attributes, then
        /// BranchName against the name patterns, then the last '/' segment of Name. The attribute
        /// test runs first, so its lookups happen even when a name would have matched. matching
        /// must not be null.
        /// </summary>
        public static bool AppliesToBranch(
            uint orgId,
            BranchInfo branch,
            MergeRule.Matching matching,
            Guid trId,
            SEID user,
            string clientMachine,
            IMergeRuleOperations operations)
        {
            if (AppliesByBranchAttribute(
                orgId,
                branch,
                matching.BranchAttributes,
                trId,
                user,
                clientMachine,
                operations))
                return true;

            if (AppliesByBranchName(branch.BranchName, matching.BranchNames))
                return true;

            if (AppliesByBranchName(GetBranchShortName(branch.Name), matching.BranchNames))
                return true;

            return false;
        }

        /// <summary>
        /// Returns the text after the last '/': "/main/task" gives "task", "main" stays "main", and
        /// a trailing slash as in "/main/" gives an empty string.
        /// </summary>
        static string GetBranchShortName(string fullName)
        {
            if (fullName.IndexOf('/') < 0)
                return fullName;

            var parts = fullName.Split('/');
            if (parts.Length == 0)
                return fullName;

            return parts[parts.Length - 1];
        }

        /// <summary>
        /// Returns true on the first pattern that matches; null or empty pattern lists match
        /// nothing. Branch names use the same pattern matcher as repository names.
        /// </summary>
        static bool AppliesByBranchName(string branchName, string[] branchNamePatterns)
        {
            if (branchNamePatterns == null || branchNamePatterns.Length == 0)
                return false;

            foreach (var branchNamePattern in branchNamePatterns)
            {
                if (RepositoryPatternMatch.NameMatchesPattern(branchName, branchNamePattern))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Skips entries that have no attribute name, name an attribute that does not exist in the
        /// repository, or are not applied to the branch. An empty expected value matches any
        /// applied value; otherwise the values must be equal with case counted, so "ready" does not
        /// match "Ready".
        /// </summary>
        static bool AppliesByBranchAttribute(
            uint orgId,
            BranchInfo branchInfo,
            MergeRule.Matching.AttributeMatching[] attributes,
            Guid trId,
            SEID user,
            string clientMachine,
            IMergeRuleOperations operations)
        {
            if (attributes == null || attributes.Length == 0)
                return false;

            foreach (var attribute in attributes)
            {
                if (attribute == null || attribute.AttributeName == null)
                    continue;

                if (!operations.AttributeExists(
                        orgId,
                        branchInfo.RepId,
                        attribute.AttributeName,
                        trId,
                        user,
                        clientMachine))
                    continue;

                string appliedValue = operations.GetAppliedAttributeValue(
                    orgId,
                    branchInfo.RepId,
                    branchInfo.Id,
                    attribute.AttributeName,
                    trId,
                    user,
                    clientMachine);
                if (appliedValue == null)
                    continue;

                if (string.IsNullOrEmpty(attribute.AttributeValue))
                    return true;

                if (attribute.AttributeValue == appliedValue)
                    return true;
            }

            return false;
        }
    }
}
