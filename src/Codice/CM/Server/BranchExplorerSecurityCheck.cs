/*
 * Filters branch explorer lists in place, keeping only items the user may view. Each branch or
 * label id is looked up in securityCheckData to get the Seid and AclId for a view check against
 * repId. The ids of branches that fail are collected, and once all branches are checked,
 * changesets that belong to those branches are removed too. Labels are filtered on their own, with
 * no effect on changesets.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using static Codice.CM.Common.BranchExplorerData;
using Codice.CM.Data;
using static Codice.CM.Data.ServerBranchExplorerData;
using SecurityManager;

namespace Codice.CM.Server
{
    internal static class BranchExplorerSecurityCheck
    {
        internal static void CleanBranchesAndChangesets(
            uint orgId,
            RepId repId,
            SecurityCheckData securityCheckData,
            List<Branch> branches,
            List<Changeset> changesets,
            SEID user,
            string clientMachine)
        {
            List<long> brIdsNoPerms = new List<long>();

            // The loop walks backwards so that RemoveAt(i) only shifts entries that have already
            // been visited.
            for (int i = branches.Count - 1; i >= 0; i--)
            {
                long brId = branches[i].BrId;
                ObjectSecurityCheckData securityCheckObjectData =
                    securityCheckData.GetObjectSecurityCheckData(brId);

                if (!SecurityFactory.GetCheckPermission(orgId)
                        .CheckRepObjectPermission(
                            orgId,
                            repId,
                            brId,
                            securityCheckObjectData.Seid,
                            securityCheckObjectData.AclId,
                            Permissions.view,
                            user,
                            clientMachine))
                {
                    // Keeping the denied id lets changesets on hidden branches be dropped later;
                    // if no branch is denied, changesets stay untouched.
                    brIdsNoPerms.Add(brId);
                    branches.RemoveAt(i);
                    continue;
                }
            }

            // This call must follow the loop, because it needs the full set of denied branch ids.
            CleanChangesetsWithoutBranchPermission(changesets, brIdsNoPerms);
        }

        internal static void CleanLabels(
            uint orgId,
            RepId repId,
            SecurityCheckData securityCheckData,
            List<Label> labels,
            SEID user,
            string clientMachine)
        {
            // This uses the same backward walk as the branches, but a denied label does not remove
            // anything else.
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                long labelId = labels[i].LabelId;
                ObjectSecurityCheckData securityCheckObjectData =
                    securityCheckData.GetObjectSecurityCheckData(labelId);

                if (!SecurityFactory.GetCheckPermission(orgId)
                        .CheckRepObjectPermission(
                            orgId,
                            repId,
                            labelId,
                            securityCheckObjectData.Seid,
                            securityCheckObjectData.AclId,
                            Permissions.view,
                            user,
                            clientMachine))
                {
                    labels.RemoveAt(i);
                    continue;
                }
            }
        }

        static void CleanChangesetsWithoutBranchPermission(
            List<Changeset> changesets,
            List<long> brIdsNoPerms)
        {
            // The dictionary works as a set, so each changeset's branch is found with one lookup
            // rather than a scan of the list.
            Dictionary<long, object> dict = new Dictionary<long, object>();

            foreach (long brIdNoPerms in brIdsNoPerms)
                dict.Add(brIdNoPerms, null);

            // Example: with denied ids {5} and changesets on branches 3, 5 and 5, only the
            // changeset on branch 3 remains.
            for (int i = changesets.Count - 1; i >= 0; i--)
            {
                long changesetBrId = changesets[i].BrId;

                if (dict.ContainsKey(changesetBrId))
                {
                    changesets.RemoveAt(i);
                    continue;
                }
            }
        }
    }
}
