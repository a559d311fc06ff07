/*
 * Turns GUIDs referenced by xlinks into readable values. Changeset GUIDs become numeric changeset
 * ids through one batch call, and branch GUIDs from expansion rules become branch names through
 * one call per distinct GUID. Callers supply the item or branch handler and the method call, and
 * every server call goes through AuthenticatedCall.RunForOrganization. Null entries in the xlinks
 * array are skipped everywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;

using PlasticPipe.Server;
using Common = Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class XlinkObjectSolver
    {
        //////////////////////////////////////////////////////////////////////
        // Changesets

        internal static Dictionary<Guid, long> SolveChangesets(
            string organization, SEID seid, Common.RepId repId,
            IServerItemHandler itemHandler, PlasticMethodCall methodCall,
            params Xlink[] xlinks)
        {
            // Each distinct changeset GUID is seeded with -1, so a GUID shared by several xlinks
            // is requested only once. A GUID that gets no info back keeps -1.
            Dictionary<Guid, long> result = new Dictionary<Guid, long>();

            foreach (Xlink xlink in xlinks)
            {
                if (xlink == null)
                    continue;

                if (!result.ContainsKey(xlink.ChangesetGuid))
                    result.Add(xlink.ChangesetGuid, -1);
            }

            // One batch request covers every key. The list is built before the call, so the
            // dictionary can be updated safely afterwards.
            IList<ChangesetInfo> infos = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => itemHandler.GetChangesetsInfo(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    result.Keys.ToList(),
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // A single null info discards the whole map and returns null, so callers never get a
            // partly resolved result from that case.
            if (infos.Contains(null))
                return null;

            foreach (ChangesetInfo csetInfo in infos)
                result[csetInfo.GUID] = csetInfo.ChangesetId;

            return result;
        }

        //////////////////////////////////////////////////////////////////////
        // Branches

        internal static Dictionary<Guid, string> SolveBranches(
            string organization, SEID seid, Common.RepId parentRepId, Common.RepId targetRepId,
            IServerBranchHandler branchHandler, PlasticMethodCall methodCall,
            params Xlink[] xlinks)
        {
            Dictionary<Guid, string> result = new Dictionary<Guid, string>();

            // An empty xlinks array returns an empty map without any server call.
            if (xlinks.Length == 0)
                return result;

            // Source branches of the rules are named from the parent repository.
            foreach (Guid guid in
                GetRuleBranches(xlinks).Distinct())
            {
                result.Add(guid,
                    QueryBranchName(
                        organization, seid, guid, parentRepId, branchHandler, methodCall));
            }

            foreach (Guid guid in
                GetRuleTargetBranches(xlinks).Distinct())
            {
                // A GUID already named as a source branch keeps the name found in the parent
                // repository and is not looked up again in the target repository.
                if (result.ContainsKey(guid))
                    continue;

                result.Add(guid,
                    QueryBranchName(
                        organization, seid, guid, targetRepId, branchHandler, methodCall));
            }

            return result;
        }

        private static IEnumerable<Guid> GetRuleBranches(Xlink[] xlinks)
        {
            IEnumerable<Guid> branches = Enumerable.Empty<Guid>();

            foreach (Xlink xlink in xlinks)
            {
                if (xlink == null)
                    continue;

                // The sequence is built lazily with Concat, and the rules are only read when the
                // caller enumerates it.
                branches = branches.Concat(
                    xlink.ExpansionRules.SelectMany(rule =>
                        new List<Guid> { rule.Branch }));
            }

            return branches;
        }

        private static IEnumerable<Guid> GetRuleTargetBranches(Xlink[] xlinks)
        {
            IEnumerable<Guid> branches = Enumerable.Empty<Guid>();

            foreach (Xlink xlink in xlinks)
            {
                if (xlink == null)
                    continue;

                branches = branches.Concat(
                    xlink.ExpansionRules.SelectMany(rule =>
                        new List<Guid> { rule.TargetBranch }));
            }

            return branches;
        }

        private static string QueryBranchName(
            string organization, SEID seid, Guid branchGuid, Common.RepId repId,
            IServerBranchHandler branchHandler, PlasticMethodCall methodCall)
        {
            BranchInfo branchInfo = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => branchHandler.GetBranchInfo(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    branchGuid,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // An unknown branch falls back to its GUID text, so every requested GUID still gets a
            // value in the map.
            if (branchInfo == null)
                return branchGuid.ToString();

            return branchInfo.BranchName;
        }
    }
}
