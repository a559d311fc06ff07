using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Data.Security;

namespace Codice.CM.Server
{
    /// <summary>
    /// Provides granting/revoking of access to a workspace.
    /// </summary>
    internal static class SetupSharedAccess
    {
        /// <summary>
        /// Every permission that grants access to an item.
        /// </summary>
        internal const Permissions ALL_ITEM_PERMISSIONS =
            Permissions.view | Permissions.rm | Permissions.read | Permissions.change |
            Permissions.add | Permissions.move | Permissions.ci;

        /// <summary>
        /// Grant access to users for a repo and optional list of nodes.
        /// </summary>
        /// <param name="orgId">Organization id where the action is performed.</param>
        /// <param name="repId">Repository id for which we are sharing it.</param>
        /// <param name="users">Users that joins the shared workspace.</param>
        /// <param name="sharedItemIds">List of node IDs to be shared, if empty or null the whole workspace is shared.</param>
        /// <param name="callingUser">User which performs the operation.</param>
        internal static bool TryGrantAccess(
            uint orgId,
            RepId repId,
            List<SEID> users,
            List<long> sharedItemIds,
            SEID callingUser)
        {
            long rootItemId = GetRootItemId(orgId, repId);

            Acl repAcl = DataQueryFactory.GetAclQuery().GetRepositoryAcl(orgId, repId);

            if (repAcl == null)
            {
                throw new CmException("REP_NOT_FOUND", repId);
            }

            // the entire workspace is shared
            if (sharedItemIds == null || IsFullWorkspaceShare(sharedItemIds, rootItemId))
            {
                // One usage event is recorded per user, not one per call.
                TrackEventForUsers(
                    () => TrackEvent.GrantWorkspaceFullAccess(orgId, callingUser),
                    users.Count);

                // The full-share grant set must stay equal to the set that
                // TryRemoveDefaultShareAccessForUsers recognises, or revoking will leave these
                // entries in place.
                bool bUpdatedRootAcl = TryUpdateUsersRepositoryAccess(
                    orgId,
                    repId,
                    repAcl,
                    users,
                    Permissions.view | Permissions.rm | Permissions.read | Permissions.change |
                        Permissions.add | Permissions.mktoplevelbranch | Permissions.mkattr | Permissions.mklabel |
                        Permissions.replicateread | Permissions.replicatewrite |
                        Permissions.move | Permissions.ci | Permissions.applylabel | Permissions.mergefrom |
                        Permissions.mkchildbranch | Permissions.applyattr | Permissions.changecomment |
                        Permissions.configlocks,
                    out _);

                // After a full grant, per-item entries for these users are removed from every
                // secured item except the one using the repository ACL. Their access then comes
                // only from the repository ACL.
                bool bCleanedOtherSecuredItemAcls = TryCleanUpSeidAccessFromSecuredItems(
                    orgId,
                    repId,
                    users,
                    DataQueryFactory.GetSecuredItemQuery().GetAllSecuredItemSecurityInfos(orgId, repId),
                    repAcl.AclId);

                return bUpdatedRootAcl || bCleanedOtherSecuredItemAcls;
            }

            List<TreeNode> sharedItemNodes = GetSharedItemNodes(orgId, repId, sharedItemIds);

            // None of the requested ids exist in the main branch tree, so nothing is granted and
            // no event is tracked.
            if (sharedItemNodes.Count == 0)
            {
                return false;
            }

            TrackShareItemsEvenForUsers(
                sharedItemNodes,
                (bool isDir) =>
                {
                    TrackEvent.GrantWorkspaceItemAccess(orgId, isDir, callingUser);
                },
                users.Count);

            // Collects the ids of every descendant below the shared nodes, but not the shared
            // nodes themselves. A shared node appears here only when it lies below another shared
            // node.
            HashSet<long> itemIdsUnderSharedItems = GetItemIdsUnderSharedNodes(sharedItemNodes);
            // Keeps only the topmost shared nodes. For example, sharing /src and /src/a.cs yields
            // only the item id of /src, so only /src receives a secured-item ACL for these users.
            List<long> filteredSharedItemIds = GetFilteredSharedItemIds(sharedItemNodes, itemIdsUnderSharedItems);

            // Partial sharing gives only view|read on the repository. Write access comes from the
            // item ACLs set below.
            bool bUpdatedRepoAcl = TryUpdateUsersRepositoryAccess(
                orgId,
                repId,
                repAcl,
                users,
                Permissions.view | Permissions.read,
                out List<SEID> updatedUsers);

            // Only users whose repository entry was just added or widened are passed here. A user
            // who already held view|read on the repository keeps the root item entry they have.
            // The overrideGranted set is the same as ALL_ITEM_PERMISSIONS.
            bUpdatedRepoAcl |= TrySetupItemsAccess(
                orgId,
                repId,
                updatedUsers,
                new List<long> { rootItemId },
                // grant nothing
                Permissions.NO_PERMISSIONS,
                // deny nothing
                Permissions.NO_PERMISSIONS,
                // override view | rm | read | change | add | move | ci
                Permissions.view | Permissions.rm | Permissions.read | Permissions.change |
                    Permissions.add | Permissions.move | Permissions.ci,
                // override nothing
                Permissions.NO_PERMISSIONS,
                repAcl.AclId,
                callingUser);

            // The items get grants only. All users are passed here, not just updatedUsers, so
            // users who already had repository access still gain item access.
            bool bUpdatedSharedItemAcls = TrySetupItemsAccess(
                orgId,
                repId,
                users,
                filteredSharedItemIds,
                // view | rm | read | change | add | move | ci
                Permissions.view | Permissions.rm | Permissions.read | Permissions.change |
                    Permissions.add | Permissions.move | Permissions.ci,
                // deny nothing
                Permissions.NO_PERMISSIONS,
                // override nothing
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                repAcl.AclId,
                callingUser);

            // Strips these users from secured items below the shared nodes. This way access under
            // a shared node comes only from the ACL of the topmost shared node.
            bool bCleanedOtherSharedItemAcls = TryCleanUpSeidAccessFromSecuredItems(
                orgId,
                repId,
                users,
                DataQueryFactory.GetSecuredItemQuery().GetSecuredItemSecurityInfoByItemIds(
                    orgId,
                    repId,
                    itemIdsUnderSharedItems.ToList()),
                repAcl.AclId);

            return bUpdatedRepoAcl || bUpdatedSharedItemAcls || bCleanedOtherSharedItemAcls;
        }

        /// <summary>
        /// Revoke access to users for a repo and optional list of nodes.
        /// </summary>
        /// <param name="orgId">Organization id where the action is performed</param>
        /// <param name="repId">Repository id for which we are sharing it</param>
        /// <param name="users">Users that removes/leaves the workspace</param>
        /// <param name="sharedItemIds">list of node IDs to be shared, if empty or null the whole workspace is shared</param>
        /// <param name="callingUser">User that performs the action</param>
        /// <param name="usersWithNoAccess">out parameter users with no access</param>
        internal static bool TryRevokeAccess(
            uint orgId,
            RepId repId,
            List<SEID> users,
            List<long> sharedItemIds,
            SEID callingUser,
            out List<SEID> usersWithNoAccess)
        {
            Acl repAcl = DataQueryFactory.GetAclQuery().GetRepositoryAcl(orgId, repId);
            if (repAcl == null)
            {
                throw new CmException("REP_NOT_FOUND", repId);
            }

            // Users with no view|read entry on the repository ACL are dropped, so revoking is not
            // attempted for them.
            List<SEID> usersWithAccess = FilterUsersWithoutAccess(users, repAcl);

            if (usersWithAccess.Count == 0)
            {
                // Every requested user is reported as having no access, even if the list is empty.
                usersWithNoAccess = users;
                return false; // every user has no access
            }

            // the rootItemId is used later to calculate the users that left the full workspace
            long rootItemId = GetRootItemId(orgId, repId);

            if (sharedItemIds == null || IsFullWorkspaceShare(sharedItemIds, rootItemId))
            {
                TrackEventForUsers(
                    () => TrackEvent.RevokeWorkspaceFullAccess(orgId, callingUser),
                    users.Count);

                // all users left the workspace
                usersWithNoAccess = users;

                // The single '|' makes both calls always run. With '||', the secured-item cleanup
                // would be skipped whenever the repository ACL changed, and users would keep
                // entries on item ACLs.
                return TryRemoveDefaultShareAccessForUsers(orgId, repId, repAcl, usersWithAccess)
                    | TryCleanUpSeidAccessFromSecuredItems(
                        orgId, 
                        repId,
                        usersWithAccess,
                        DataQueryFactory.GetSecuredItemQuery().GetAllSecuredItemSecurityInfos(orgId, repId),
                        repAcl.AclId);
            }

            List<TreeNode> sharedItemNodes = GetSharedItemNodes(orgId, repId, sharedItemIds);

            if (sharedItemNodes.Count == 0)
            {
                // none of the shared items exists in the repo
                usersWithNoAccess = new List<SEID>(0);
                // no item to access
                return false;
            }

            TrackShareItemsEvenForUsers(
                sharedItemNodes,
                (bool isDir) =>
                {
                    TrackEvent.RevokeWorkspaceItemAccess(orgId, isDir, callingUser);
                },
                users.Count);

            HashSet<long> itemIdsUnderSharedItems = GetItemIdsUnderSharedNodes(sharedItemNodes);
            List<long> filteredSharedItemIds = GetFilteredSharedItemIds(sharedItemNodes, itemIdsUnderSharedItems);

            bool bUpdatedSharedItemAcls = TrySetupItemsAccess(
                orgId,
                repId,
                usersWithAccess,
                filteredSharedItemIds,
                // grant nothing
                Permissions.NO_PERMISSIONS,
                // deny nothing
                Permissions.NO_PERMISSIONS,
                // view | rm | read | change | add | move | ci
                Permissions.view | Permissions.rm | Permissions.read | Permissions.change |
                    Permissions.add | Permissions.move | Permissions.ci,
                // override nothing
                Permissions.NO_PERMISSIONS,
                repAcl.AclId,
                callingUser);

            bool bCleanedOtherSecuredItemAcls = TryCleanUpSeidAccessFromSecuredItems(
                orgId,
                repId,
                usersWithAccess,
                DataQueryFactory.GetSecuredItemQuery().GetSecuredItemSecurityInfoByItemIds(
                    orgId,
                    repId,
                    itemIdsUnderSharedItems.ToList()),
                repAcl.AclId);

            // Runs after the item ACLs are written, because it reads the stored ACLs to decide who
            // is left with no view|read anywhere.
            usersWithNoAccess = GetUsersWithNoAccess(orgId, repId, users, rootItemId, repAcl);
            if (usersWithNoAccess.Count == 0)
            {
                // Nobody lost all access, so the repository ACL and other shares stay as they are.
                return bUpdatedSharedItemAcls || bCleanedOtherSecuredItemAcls;
            }

            // Only users left with no access lose their repository entry and every other
            // secured-item entry. Users still reached through another share keep theirs.
            bool bRepoAclUpdated = TryRemoveDefaultShareAccessForUsers(orgId, repId, repAcl, usersWithNoAccess);

            bool bSecuredItemsUpdated = TryCleanUpSeidAccessFromSecuredItems(
                orgId,
                repId,
                usersWithNoAccess,
                DataQueryFactory.GetSecuredItemQuery().GetAllSecuredItemSecurityInfos(orgId, repId),
                repAcl.AclId);

            return bUpdatedSharedItemAcls || bCleanedOtherSecuredItemAcls || bRepoAclUpdated || bSecuredItemsUpdated;
        }

        /// <summary>
        /// Get a list of users that left a workspace.
        /// This situation can occur when a user is removed individually from a repo, is present in a full repo share
        /// and a shared node that has at least one user in common.
        /// When a user leaves, the permissions should be updated using different logic for different types of shares because:
        ///   - a shared node: if the user is present in other shared nodes, then we don't touch any permissions
        ///   - full repo shared: for all specific nodes, user will keep view access
        ///   - individual user that is in a shared node:
        ///     - if there are other users in the shared node, we don't remove the permissions
        ///     - if the user is the last one on the share, we remove all obsolete access permissions as well
        /// </summary>
        /// <param name="orgId">Organization id where the action is performed</param>
        /// <param name="repId">Repository id for which we are sharing it</param>
        /// <param name="users">Users that leaves the workspace</param>
        /// <param name="rootItemId">Root item id of the repository</param>
        /// <param name="repAcl">Repository ACL, if any user was explicitely added</param>
        static List<SEID> GetUsersWithNoAccess(
            uint orgId,
            RepId repId,
            List<SEID> users,
            long rootItemId,
            Acl repAcl)
        {
            // Starts as every requested user and shrinks as access is found. What remains at the
            // end has no view|read anywhere.
            HashSet<SEID> usersWithAccess = new HashSet<SEID>(users);

            List<SEID> usersWithNoAccess = new List<SEID>();

            // this situation happens when an individual user was shared
            if (repAcl.Entries != null)
            {
                foreach (AclEntry entry in repAcl.Entries)
                {
                    // A repository entry without view|read marks the user as having no access
                    // right away, whatever the item ACLs say.
                    if (usersWithAccess.Contains(entry.Seid) &&
                        !entry.Perm.Check(Permissions.view | Permissions.read))
                    {
                        usersWithNoAccess.Add(entry.Seid);
                        usersWithAccess.Remove(entry.Seid);
                    }
                }
            }

            List<SecuredItemSecurityInfo> securedItemsSecurityInfo =
                DataQueryFactory.GetSecuredItemQuery().GetAllSecuredItemSecurityInfos(orgId, repId);

            HashSet<SEID> usersWithFullWorkspaceAccess = new HashSet<SEID>();

            foreach (SecuredItemSecurityInfo securedItem in securedItemsSecurityInfo)
            {
                // The repository ACL was already examined above.
                if (securedItem.AclId == repAcl.AclId)
                {
                    continue;
                }

                // GetRepAcl is assumed to return an ACL for every AclId listed on a secured item.
                Acl acl = DataQueryFactory.GetAclQuery().GetRepAcl(
                    orgId,
                    repId,
                    securedItem.AclId);

                if (acl.Entries == null || acl.Entries.Length == 0)
                {
                    continue;
                }

                foreach (AclEntry entry in acl.Entries)
                {
                    // has access at least to one of the shares, we remove from users with no access list
                    if (usersWithAccess.Contains(entry.Seid))
                    {
                        // Any other secured-item ACL with view|read keeps the user, so they are
                        // not reported.
                        if (entry.Perm.Check(Permissions.view | Permissions.read))
                        {
                            usersWithAccess.Remove(entry.Seid);
                            continue;
                        }

                        // this node has access to the full repo
                        if (securedItem.ItemId == rootItemId)
                        {
                            // users removed from the the full share scenario
                            // still have access to the specific shared nodes
                            usersWithFullWorkspaceAccess.Add(entry.Seid);
                        }
                    }
                }
            }

            // Every requested user still has view|read somewhere, or was already reported above.
            if (usersWithAccess.Count == 0)
            {
                // ok, all users have access
                return usersWithNoAccess;
            }

            // users removed from the share by the full repo scenario
            usersWithNoAccess.AddRange(usersWithAccess.Intersect(usersWithFullWorkspaceAccess));

            return usersWithNoAccess;
        }

        /// <summary>
        /// Get a list of item Ids based on node item Ids that are discarded because they are children of the main item Ids.
        /// </summary>
        /// <param name="sharedItemNodes">Items that are going to be shared</param>
        /// <param name="itemIdsUnderSharedItems">All the item ids under the Main item Ids</param>
        static List<long> GetFilteredSharedItemIds(
            List<TreeNode> sharedItemNodes,
            HashSet<long> itemIdsUnderSharedItems)
        {
            // Order follows sharedItemNodes, which is breadth-first order from the main branch
            // root.
            return sharedItemNodes.Select(node => node.RevInfo.ItemId)
                .Where(itemId => !itemIdsUnderSharedItems.Contains(itemId))
                .ToList();
        }

        /// <summary>
        /// Get a list of Item Ids that are under the main item nodes
        /// </summary>
        /// <param name="sharedItemNodes">Items that are going to be shared</param>
        static HashSet<long> GetItemIdsUnderSharedNodes(List<TreeNode> sharedItemNodes)
        {
            // NOTE: that hashset will ensure that duplicates will be removed using O(1)
            HashSet<long> itemIdsUnderSharedItems = new HashSet<long>(sharedItemNodes.Count);

            Queue<TreeNode> nodesToVisit = new Queue<TreeNode>();

            foreach (TreeNode node in sharedItemNodes)
            {
                // A shared leaf adds no descendants, so it is never queued.
                if (!node.HasChildren)
                {
                    continue;
                }

                nodesToVisit.Enqueue(node);
            }

            // breadth-first search
            while (nodesToVisit.Count > 0)
            {
                TreeNode node = nodesToVisit.Dequeue();
                foreach (TreeNode child in node.Children)
                {
                    // Children without RevInfo are skipped, and so are their subtrees.
                    if (child.RevInfo == null)
                    {
                        continue;
                    }

                    itemIdsUnderSharedItems.Add(child.RevInfo.ItemId);

                    if (!child.HasChildren)
                    {
                        continue;
                    }

                    nodesToVisit.Enqueue(child);
                }
            }

            return itemIdsUnderSharedItems;
        }

        /// <summary>
        /// Get a list of the shared items by workspace branches and latest changeset in the workspace branch.
        /// </summary>
        static List<TreeNode> GetSharedItemNodes(uint orgId, RepId repId, List<long> sharedItemIds)
        {
            // Duplicate requested ids collapse here, so each matching node is returned at most
            // once.
            HashSet<long> sharedItemsFilter = new HashSet<long>(sharedItemIds);

            List<TreeNode> sharedItemNodes = new List<TreeNode>(sharedItemsFilter.Count);

            // always start from the main branch
            BranchInfo mainBranch = DataQueryFactory.Get().GetBranchInfoFromGuid(orgId,
                repId, InternalGuids.MainBranch, Constants.IMPLICIT_TRANSACTION);

            TreeNode repoRootNode = DataQueryFactory.Get().GetChangesetTree(orgId, repId,
                mainBranch.Changeset, false, "/", Constants.IMPLICIT_TRANSACTION);

            // the root item itself is shared
            if (sharedItemsFilter.Contains(repoRootNode.RevInfo?.ItemId ?? -1))
            {
                sharedItemNodes.Add(repoRootNode);
            }

            if (repoRootNode.HasChildren == false)
            {
                // the root has no children
                return sharedItemNodes;
            }

            Queue<TreeNode> nodesToVisit = new Queue<TreeNode>();

            nodesToVisit.Enqueue(repoRootNode);

            // breadth-first search
            while (nodesToVisit.Count > 0)
            {
                TreeNode node = nodesToVisit.Dequeue();
                // Each node is visited once. Matches are collected at any depth, including nodes
                // nested under other matches.
                foreach (TreeNode child in node.Children)
                {
                    // it's not a file or a directory, maybe a branch or something that we should skip
                    if (child.RevInfo == null)
                    {
                        continue;
                    }

                    if (sharedItemsFilter.Contains(child.RevInfo.ItemId))
                    {
                        sharedItemNodes.Add(child);
                    }

                    // skip, we don't traverse the tree if it has no chidren
                    if (!child.HasChildren)
                    {
                        continue;
                    }

                    nodesToVisit.Enqueue(child);
                }
            }

            return sharedItemNodes;
        }

        /// <summary>
        /// Remove the default share access from the users present in the ACL Entry list
        /// </summary>
        /// <param name="users">list of SEID to be updated</param>
        /// <param name="repAcl">The repository ACL</param>
        /// <returns>true if any updated was actually done</returns>
        static bool TryRemoveDefaultShareAccessForUsers(uint orgId, RepId repId, Acl repAcl, List<SEID> users)
        {
            // With no entries there is nothing to remove, and the ACL is not rewritten.
            if (repAcl.Entries == null || repAcl.Entries.Length == 0)
            {
                return false;
            }

            HashSet<SEID> usersFilter = new HashSet<SEID>(users);

            // Remove a user from the ACL Entry list meaning that the user will no longer have access to the repository
            List<int> indexesToBeRemoved = new List<int>();

            // Indexes are collected from last to first, so indexesToBeRemoved is in descending
            // order.
            for (int i = repAcl.Entries.Length - 1; i >= 0; i--)
            {
                AclEntry entry = repAcl.Entries[i];

                if (!usersFilter.Contains(entry.Seid))
                {
                    continue;
                }

                Permission perm = entry.Perm;
                // Only entries that look exactly like a full-share grant are removed. These have
                // no deny or override bits and no grant outside the full-share set. Any entry with
                // other rights stays, so access set by other means survives a revoke.
                if (perm.Denied == 0 && perm.OverrideGranted == 0 && perm.OverrideDenied == 0 &&
                    // search for any undesired permission that we are not handling here
                    (perm.Granted & ~(Permissions.view | Permissions.rm | Permissions.read | Permissions.change |
                        Permissions.add | Permissions.mktoplevelbranch | Permissions.mkattr | Permissions.mklabel |
                        Permissions.replicateread | Permissions.replicatewrite |
                        Permissions.move | Permissions.ci | Permissions.applylabel | Permissions.mergefrom |
                        Permissions.mkchildbranch | Permissions.applyattr | Permissions.changecomment |
                        Permissions.configlocks)) == 0)
                {
                    indexesToBeRemoved.Add(i);
                }
            }

            // we didn't find any match
            if (indexesToBeRemoved.Count == 0)
            {
                return false;
            }

            // For example, 5 entries with indexes 4 and 1 removed give a new array of 3, holding
            // old entries 0, 2 and 3 in their original order.
            AclEntry[] newEntries = new AclEntry[repAcl.Entries.Length - indexesToBeRemoved.Count];
            int conversor = 0;
            for (int i = 0; i < repAcl.Entries.Length; i++)
            {
                if (indexesToBeRemoved.Contains(i))
                {
                    continue;
                }

                newEntries[conversor++] = repAcl.Entries[i];
            }

            // The ACL object passed in is changed in place, so callers holding repAcl see the
            // shorter list.
            repAcl.Entries = newEntries;

            DataStoreFactory.GetAclStore().UpdateAcl(orgId, repAcl, Constants.IMPLICIT_TRANSACTION);

            return true;
        }

        /// <summary>
        /// Update the repository ACL with fullview access to the list of users provided
        /// </summary>
        /// <param name="orgId">The organization id of the repository</param>
        /// <param name="repId">Id of the repository of the ACL that manages the repository permissions</param>
        /// <param name="repAcl">The repository ACL</param>
        /// <param name="users">List of users to update/create permissions</param>
        /// <param name="extraGranted">Full view access to be granted</param>
        /// <param name="updatedUsers">users updated/created</param>
        static bool TryUpdateUsersRepositoryAccess(
            uint orgId,
            RepId repId,
            Acl repAcl,
            List<SEID> users,
            Permissions extraGranted,
            out List<SEID> updatedUsers)
        {
            updatedUsers = new List<SEID>();

            // An empty user list leaves the ACL untouched and reports no change.
            if (users.Count == 0)
                return false; // no user to update

            // Search the entries in the acl to see if it is already there
            HashSet<SEID> usersFilter = new HashSet<SEID>(users);

            bool bUpdateRepoAcl = false;
            repAcl.Entries ??= Array.Empty<AclEntry>();
            // Each user found is removed from usersFilter, so only users with no entry at all are
            // appended later. If a user has more than one entry, only the first one met from the
            // end is updated.
            for (int i = repAcl.Entries.Length - 1; i >= 0; i--)
            {
                AclEntry entry = repAcl.Entries[i];
                if (!usersFilter.Contains(entry.Seid))
                {
                    continue;
                }

                // found it! -> if the user wasn't in the list we found it but did not update any grants,
                //              this can happen if the user was updated/created previous by something else like SecuredItems

                usersFilter.Remove(entry.Seid);

                // An entry that already holds every requested bit is not rewritten, and the user
                // does not count as updated.
                if ((entry.Perm.Granted & extraGranted) == extraGranted)
                {
                    // nothing to update right here
                    continue;
                }

                // Bits are only added and never cleared. Existing denies and overrides stay as
                // they are.
                entry.Perm.Granted |= extraGranted;
                bUpdateRepoAcl = true;
                updatedUsers.Add(entry.Seid);
            }

            if (usersFilter.Count == 0)
            {
                // we found all entries (users) and the update/create process is done
                return bUpdateRepoAcl;
            }

            // those that were not found are going to be appended
            AclEntry[] newEntries = new AclEntry[repAcl.Entries.Length + usersFilter.Count];
            // The old entries are copied first so the new ones fill indexes from the old length
            // onward. For example, 3 old entries and 2 new users give indexes 3 and 4.
            repAcl.Entries.CopyTo(newEntries, 0);

            int i2 = repAcl.Entries.Length;
            foreach (SEID seid in usersFilter)
            {
                newEntries[i2++] = SecurityManager.UpdateAclEntries.BuildAclEntry(
                    seid,
                    extraGranted,
                    Permissions.NO_PERMISSIONS,
                    Permissions.NO_PERMISSIONS,
                    Permissions.NO_PERMISSIONS);

                updatedUsers.Add(seid);
            }

            repAcl.Entries = newEntries;

            // Reached only when at least one entry was appended, so true is always correct here.
            DataStoreFactory.GetAclStore().UpdateAcl(orgId, repAcl, Constants.IMPLICIT_TRANSACTION);

            return true;
        }

        /// <summary>
        /// Create or update a list of SecuredItemsAcl that do not the repAclId or already share with any given user. <br/>
        /// If a given sharedItemId doesn't have a SecuredItem, will create one. If it has, modify its acl accordingly.
        /// this method is pessimistic because we don't update all permissions in the hierarchy, if it is pre-existing in the repo for the given item Ids.
        /// Pre-existing ACLs should be updated only by their permission systems
        /// </summary>
        /// <param name="orgId"> (if the new SecuredItem is needed) </param>
        /// <param name="repId"> (if the new SecuredItem is needed) </param>
        /// <param name="users">list of SEID to be updated</param>
        /// <param name="sharedItemIds"> id of the Items related to the SecuredItems to be accessed </param>
        /// <returns>true if any updated was actually done</returns>
        static bool TrySetupItemsAccess(
            uint orgId,
            RepId repId,
            List<SEID> users,
            List<long> sharedItemIds,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            long repAclId,
            SEID callingUser)
        {
            // With no users no ACL is created or changed. This also skips creating secured items
            // for items without one.
            if (users.Count == 0)
            {
                return false;
            }

            // get all secured items for the node list
            List<SecuredItemSecurityInfo> securedItemInfos =
                DataQueryFactory.GetSecuredItemQuery().GetSecuredItemSecurityInfoByItemIds(
                    orgId,
                    repId,
                    sharedItemIds);

            // all item ids sent will be filtered gradually from this list and new items will be created 
            HashSet<long> itemIdsWithNoSecuredItem = new HashSet<long>(sharedItemIds);
            bool bUpdated = false;

            foreach (SecuredItemSecurityInfo securedItemInfo in securedItemInfos)
            {
                // this item already has a SecuredItem
                itemIdsWithNoSecuredItem.Remove(securedItemInfo.ItemId);

                // Editing this ACL would change the repository ACL itself, so the item gets an ACL
                // of its own that holds only the given users.
                if (securedItemInfo.AclId == repAclId)
                {
                    /* Case 1:
                     The SecuredItem shared acl is the same as the repository acl. To apply the share permissions,
                     we must switch into other acl id. Design decision:
                         - if repository is full read/write, the method will not be called
                         - we don't want to edit permissions that may be pre-existing 
                    */

                    // this item security is the same as the repository item security, we need to break the link
                    CreateNewAcl(orgId, repId, securedItemInfo.Id, users, granted, denied, overrideGranted, overrideDenied);
                    bUpdated = true;

                    continue;
                }

                Acl acl = DataQueryFactory.GetAclQuery().GetRepAcl(orgId, repId, securedItemInfo.AclId);

                // Only an ACL created by this exact secured item is edited. A shared or inherited
                // ACL is replaced by a fresh one instead.
                if ((acl.CreatorObject is not SOTRepObject obj) || (obj.ObjId != securedItemInfo.Id))
                {
                    /* Case 2:
                     The parent child relationship is not SecuredItem->SecuredItem, so this link is not available as a SecuredItem ACL.
                     A new ACL is created for the SecuredItem instead.
                    */

                    CreateNewAcl(orgId, repId, securedItemInfo.Id, users, granted, denied, overrideGranted, overrideDenied);
                    bUpdated = true;

                    continue;
                }

                /* Case 3:
                  Update the SecuredItem ACL */
                if (TryAddOrUpdateSeidsFromAcl(users, granted, denied, overrideGranted, overrideDenied, acl))
                {
                    DataStoreFactory.GetAclStore().UpdateAcl(orgId, acl, Constants.IMPLICIT_TRANSACTION);
                    bUpdated = true;
                }
            }

            if (itemIdsWithNoSecuredItem.Count == 0)
            {
                return bUpdated;
            }

            /* Case 4:
              The list of item ids provided had no related SecuredItem, so we created them */
            foreach (long itemId in itemIdsWithNoSecuredItem)
            {
                // Each item gets a new secured item and an ACL, so true is returned whenever this
                // loop runs.
                long securedItemId = SecurityManager.SecurityFactory.GetObjectCreator().CreateSecuredItem(
                    orgId,
                    repId,
                    itemId,
                    null,
                    null,
                    callingUser);

                CreateNewAcl(
                    orgId,
                    repId,
                    securedItemId,
                    users,
                    granted,
                    denied,
                    overrideGranted,
                    overrideDenied);
            }

            return true;
        }

        /// <summary>
        /// Return a list of users that has access (at least view privileges) to a repo
        /// </summary>
        /// <param name="users"> list of SEIDs to be filtered </param>
        /// <param name="repAcl"> repository ACL </param>
        static List<SEID> FilterUsersWithoutAccess(List<SEID> users, Acl repAcl)
        {
            const Permissions accessPriv = Permissions.view | Permissions.read;

            // the copy of the list with has been deferred until we find any user with no view privileges
            List<SEID> newUsers = null;
            for (int i = users.Count - 1; i >= 0; i--)
            {
                // A user is kept only if their first repository entry grants view|read. A missing
                // entry or null Entries counts as no access.
                if (repAcl.Entries?.FirstOrDefault(e => e.Seid.Equals(users[i]))?.Perm.Check(accessPriv) ?? false)
                {
                    continue;
                }

                // The list is copied only on the first removal, so if everyone has access the
                // caller's own list is returned. Iterating backwards keeps the remaining indexes
                // valid after RemoveAt.
                newUsers ??= new (users);

                newUsers.RemoveAt(i);
            }

            return newUsers ?? users;
        }

        /// <summary>
        /// Remove the users from ACL entries that are not related to a certain repository ACL.
        /// </summary>
        /// <param name="users">list of SEID to be updated</param>
        /// <param name="securedItems">A second list to be updated with the SecuredItem information</param>
        /// <param name="repAclId">the parent ACL of the SecuredItem</param>
        static bool TryCleanUpSeidAccessFromSecuredItems(uint orgId, RepId repId, List<SEID> users, List<SecuredItemSecurityInfo> securedItems, long repAclId)
        {
            // Nothing to scan or no one to remove, so no ACL is loaded.
            if (securedItems.Count == 0 || users.Count == 0)
            {
                return false;
            }
            // Critical performance point
            bool bRemoved = false;
            foreach (SecuredItemSecurityInfo securedItem in securedItems)
            {
                // The repository ACL must not lose entries here. Repository-level access is
                // handled separately.
                if (securedItem.AclId == repAclId)
                {
                    // Not necessary to cleanup (shouldn't happen)
                    continue;
                }

                Acl acl = DataQueryFactory.GetAclQuery().GetRepAcl(orgId, repId, securedItem.AclId);

                if (!TryRemoveSeidsFromAcl(users, acl))
                {
                    continue;
                }

                // Only ACLs that actually lost an entry are written back.
                DataStoreFactory.GetAclStore().UpdateAcl(orgId, acl, Constants.IMPLICIT_TRANSACTION);
                bRemoved = true;
            }

            return bRemoved;
        }

        /// <summary>
        /// Remove the given users into any repository acl entries based on its related SecuredItem.
        /// </summary>
        /// <param name="users">list of SEID to be updated</param>
        /// <param name="acl">the acl to be updated</param>
        static bool TryRemoveSeidsFromAcl(List<SEID> users, Acl acl)
        {
            bool bRemoved = false;
            foreach (SEID user in users)
            {
                // acl.Entries is replaced after every call, so each user's removal sees the result
                // of the one before.
                if (!SecurityManager.UpdateAclEntries.TryRemoveSeidEntry(user, acl.Entries, out acl.Entries))
                {
                    continue;
                }

                bRemoved = true;
            }

            return bRemoved;
        }

        /// <summary>
        /// Add the given users or update their Acl.Entries
        /// </summary>
        static bool TryAddOrUpdateSeidsFromAcl(List<SEID> users, Permissions granted, Permissions denied, Permissions overrideGranted, Permissions overrideDenied, Acl acl)
        {
            bool bAdded = false;
            foreach (SEID user in users)
            {
                // Entries are threaded through each call, so later users are added to the array
                // produced for earlier ones.
                if (!SecurityManager.UpdateAclEntries.TryAddOrUpdateSeidEntry(
                    user,
                    granted,
                    denied,
                    overrideGranted,
                    overrideDenied,
                    acl.Entries,
                    out acl.Entries))
                {
                    continue;
                }

                bAdded = true;
            }

            return bAdded;
        }

        /// <summary>
        /// Create new ACLs with the given users
        /// </summary>
        static void CreateNewAcl(uint orgId, RepId repId, long securedItemId, List<SEID> users, Permissions granted, Permissions denied, Permissions overrideGranted, Permissions overrideDenied)
        {
            // now store the new ACLs for the SecuredItemRepObject

            Acl securedItemAcl = BuildNewSecuredItemAcl(
                repId,
                securedItemId,
                users,
                granted,
                denied,
                overrideGranted,
                overrideDenied);

            // The ACL must be stored first, because linking the secured item needs its new id.
            long storedAclId = DataStoreFactory.GetAclStore().CreateAcl(orgId, securedItemAcl, Constants.IMPLICIT_TRANSACTION);

            DataStoreFactory.GetAclStore().UpdateRepObjectAcl(
                orgId,
                repId,
                securedItemId,
                ObjectType.SecuredItem,
                storedAclId);
        }

        /// <summary>
        /// Create a SecuredItem ACL with an entry for each of the given users
        /// </summary>
        static Acl BuildNewSecuredItemAcl(
            RepId repId,
            long securedItemId,
            List<SEID> users,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            // The creator is this secured item. This is what Case 3 checks before it will edit the
            // ACL later.
            Acl acl = new Acl
            {
                CreatorObject = new SOTRepObject(repId, securedItemId)
            };

            acl.Entries = new AclEntry[users.Count];

            for (int i = 0; i < users.Count; i++)
            {
                acl.Entries[i] = SecurityManager.UpdateAclEntries.BuildAclEntry(
                    users[i],
                    granted,
                    denied,
                    overrideGranted,
                    overrideDenied);
            }

            return acl;
        }

        /// <summary>
        /// Check whether we are sharing the full workspace or just some branch nodes
        /// </summary>
        /// <param name="sharedItemIds">list of node IDs to be shared, if empty or null the whole workspace is shared</param>
        /// <param name="rootItemId">the root Item ID of the repository</param>
        static bool IsFullWorkspaceShare(List<long> sharedItemIds, long rootItemId)
        {
            // An empty list means the whole repository. A null list is handled by the callers
            // before this is called.
            if (sharedItemIds.Count == 0)
            {
                // special case where user wants to share everything, no ids is provided
                return true;
            }

            // Several ids are never a full share, even if the root is among them.
            if (sharedItemIds.Count == 1)
            {
                // special case where node list contains just the root item of the repository
                return sharedItemIds[0].Equals(rootItemId);
            }

            return false;
        }

        /// <summary>
        /// Get the root item id of the repository
        /// </summary>
        static long GetRootItemId(uint orgId, RepId repId)
        {
            return DataQueryFactory.Get().GetObjectIdFromGuid(orgId, repId, InternalGuids.RootItem, ObjectType.Item);
        }

        static void TrackShareItemsEvenForUsers(List<TreeNode> sharedItemNodes, Action<bool> shareItemEvent, int usersCount)
        {
            foreach (TreeNode node in sharedItemNodes)
            {
                // Nodes without RevInfo record no event.
                if (node.RevInfo == null)
                {
                    continue;
                }

                // Evaluated once per node, and the captured local is reused for every per-user
                // event.
                bool bIsDirectory = node.IsDirectory();
                TrackEventForUsers(() => shareItemEvent(bIsDirectory), usersCount);
            }
        }

        static void TrackEventForUsers(Action shareEvent, int usersCount)
        {
            // A count of zero or less records nothing.
            for (int i = 0; i < usersCount; i++)
            {
                shareEvent();
            }
        }
    }
}
