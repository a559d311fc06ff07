/*
 * Returns the lock rule of the repository behind a connection, or null when that repository has no
 * rule entries or the checkout branch is excluded by the rule. Callers can therefore read null as
 * "no locking applies".
 */
using Codice.CM.Common;
using Codice.CM.Common.Lock;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    internal static class GetLockRule
    {
        internal static LockRule FromCheckoutBranch(string server, RepId repId, BranchInfo coBranch)
        {
            LockRule rule = GetTargetHandler.GetItemHandler(server).GetLockRule(
                GetUvcsRepositoryName.Get(server, repId));

            if (rule == null ||
                rule.Rules == null ||
                rule.Rules.Length == 0)
                return null;

            if (LockExcludeBranches.IsExcludedBranch(coBranch, rule))
                return null;

            return rule;
        }
    }
}
