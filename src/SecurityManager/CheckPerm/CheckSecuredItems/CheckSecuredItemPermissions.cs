using Codice.CM.Common;
using Codice.CM.Common.Tree;
using static SecurityManager.CheckPerm.CheckPermission;
using System.Collections.Generic;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    /// <summary>
    /// Works out one user's permissions on items of one branch. It starts from the branch ACL (or
    /// the repository ACL when brId is -1) and layers the ACL of each secured item along the path
    /// to the root on top. Results for directories are cached per instance, so an instance is tied
    /// to a single tree.
    /// </summary>
    internal class CheckSecuredItemPermissions
    {
        internal enum AccessResult
        {
            Unknown,
            Granted,
            Denied
        }

        internal static CheckSecuredItemPermissions Build(
            uint orgId,
            RepId repId,
            long brId,
            SEID currentUser,
            SEID treeOwner,
            Dictionary<long, long> securedItemAclIdByItemId,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator)
        {
            AclInfo baseAclInfo = permissionCalculator.BuildAclInfo(
                orgId,
                brId == -1 ?
                    aclRetriever.GetAcl(orgId, new Codice.CM.Server.SOTRepository(repId)) :
                    aclRetriever.GetAcl(orgId, new Codice.CM.Server.SOTRepObject(repId, brId)));

            Dictionary<long, Codice.CM.Server.Acl> securedItemByItemId = GetSecuredItemsAclByItemId(
                orgId, repId, securedItemAclIdByItemId, aclRetriever);

            HashSet<SEID> seidsToCheck = SeidsToCheckPermissions.Get(currentUser, treeOwner, seidRetriever);

            return new CheckSecuredItemPermissions(
                baseAclInfo,
                securedItemByItemId,
                seidsToCheck);
        }

        internal static CheckSecuredItemPermissions BuildForTesting(
            AclInfo baseAclInfo,
            Dictionary<long, Codice.CM.Server.Acl> securedItemAclByItemId,
            HashSet<SEID> seidsToCheck)
        {
            return new CheckSecuredItemPermissions(
                baseAclInfo,
                securedItemAclByItemId,
                seidsToCheck);
        }

        /// <summary>
        /// Returns Granted or Denied only when the base ACL and every secured-item ACL that names a
        /// checked SEID agree. Item ACLs that name none of the SEIDs inherit, so they are skipped.
        /// Example: base grants read, and item 5 denies it, giving Unknown.
        /// </summary>
        internal AccessResult GetSameAccessAllItems(Permissions permToCheck)
        {
            AccessResult result;
            TryGetAclEntriesAccess(
                mBaseParentAclInfo.Entries,
                permToCheck,
                mSeidsToCheck,
                out result);

            if (result == AccessResult.Unknown)
                return AccessResult.Unknown;

            foreach (Codice.CM.Server.Acl itemAcl in mSecuredItemAclByItemId.Values)
            {
                AccessResult itemAccess;
                if (!TryGetAclEntriesAccess(itemAcl.Entries, permToCheck, mSeidsToCheck, out itemAccess))
                    continue;

                if (itemAccess != result)
                    return AccessResult.Unknown;
            }

            return result;
        }

        /// <summary>
        /// An itemId of -1 stands for a difference with no revision. It is checked as its parent
        /// folder, and the grandparent is then looked up, which throws if the parent is not in the
        /// map. Only directories are stored in the cache, so repeated file lookups are computed
        /// again each time.
        /// </summary>
        internal bool CheckItemPermissions(
            long itemId,
            bool bIsDirectory,
            long parentItemId,
            Dictionary<long, long> parentItemIdByItemId,
            Permissions perm)
        {
            if (itemId == -1)
            {
                itemId = parentItemId;
                parentItemId = parentItemIdByItemId[itemId];
            }

            if (mItemSecurityInfoByItemId.TryGetValue(itemId, out ItemSecurityInfo securityInfo))
                return securityInfo.Permission.Check(perm);

            securityInfo = CalculateItemSecurityInfo(
                itemId,
                parentItemId,
                parentItemIdByItemId,
                mBaseParentAclInfo,
                mSecuredItemAclByItemId,
                mSeidsToCheck,
                mItemSecurityInfoByItemId);

            if (bIsDirectory)
                mItemSecurityInfoByItemId[itemId] = securityInfo;

            return securityInfo.Permission.Check(perm);
        }

        /// <summary>
        /// Walks up from the node until it finds a cached ancestor, pushing any secured items it
        /// passes on the way. Those items are then popped from the top down, so each ACL inherits
        /// from the one above it, and each result is cached. Added and xlinked nodes are not in the
        /// secured map, so they are skipped and never cached.
        /// </summary>
        internal Permission GetNodePermission(ChangedNode node, ParentNodeCache<ChangedNode> parentCache)
        {
            ItemSecurityInfo nodeSecurityInfo = null;
            AclInfo parentAclInfo = mBaseParentAclInfo;

            Stack<long> securedItemsInPath = new Stack<long>();
            ChangedNode currentNode = node;
            do
            {
                if (currentNode.Xlinked || currentNode.Added)
                    continue;

                if (mItemSecurityInfoByItemId.TryGetValue(currentNode.RevInfo.ItemId, out nodeSecurityInfo))
                {
                    // A cached result with no secured item below it applies unchanged to this
                    // node.
                    if (securedItemsInPath.Count == 0)
                        return nodeSecurityInfo.Permission;

                    parentAclInfo = nodeSecurityInfo.AclInfo;
                    break;
                }
                else if (mSecuredItemAclByItemId.ContainsKey(currentNode.RevInfo.ItemId))
                    securedItemsInPath.Push(currentNode.RevInfo.ItemId);
            }
            while (parentCache.TryGetParent(currentNode, out currentNode));

            while (securedItemsInPath.Count > 0)
            {
                long securedItemId = securedItemsInPath.Pop();

                parentAclInfo = BuiltItemAclInfo(
                    mSecuredItemAclByItemId[securedItemId], parentAclInfo);

                nodeSecurityInfo = BuildItemSecurityInfo(
                    parentAclInfo, mSeidsToCheck);

                mItemSecurityInfoByItemId[securedItemId] = nodeSecurityInfo;
            }

            // No secured item on the path and no cached ancestor means the node has only the
            // branch ACL.
            if (nodeSecurityInfo == null)
                nodeSecurityInfo = BuildItemSecurityInfo(mBaseParentAclInfo, mSeidsToCheck);

            if (!node.HasChildren)
                return nodeSecurityInfo.Permission;

            if (node.Xlinked || node.Added)
                return nodeSecurityInfo.Permission;

            // only cache directories
            mItemSecurityInfoByItemId[node.RevInfo.ItemId] = nodeSecurityInfo;

            return nodeSecurityInfo.Permission;
        }

        class ItemSecurityInfo
        {
            internal readonly AclInfo AclInfo;
            internal readonly Permission Permission;

            internal ItemSecurityInfo(AclInfo aclInfo, Permission permission)
            {
                AclInfo = aclInfo;
                Permission = permission;
            }
        }

        /// <summary>
        /// Returns false when no entry names a checked SEID. Any deny wins at once, even when an
        /// earlier entry granted. Otherwise a grant from any matching entry yields Granted.
        /// </summary>
        static bool TryGetAclEntriesAccess(
            AclEntry[] entries,
            Permissions permToCheck,
            HashSet<SEID> seidsToCheck,
            out AccessResult access)
        {
            bool bFoundAny = false;
            access = AccessResult.Unknown;

            foreach (AclEntry entry in entries)
            {
                if (!seidsToCheck.Contains(entry.Seid))
                    continue;

                bFoundAny = true;

                if (entry.Perm.AreDenied(permToCheck))
                {
                    access = AccessResult.Denied;
                    return true;
                }

                if (entry.Perm.AreGranted(permToCheck))
                    access = AccessResult.Granted;
            }
            return bFoundAny;
        }

        static Dictionary<long, Codice.CM.Server.Acl> GetSecuredItemsAclByItemId(
            uint orgId,
            RepId repId,
            Dictionary<long, long> securedItemAclIdByItemId,
            IAclRetriever aclRetriever)
        {
            Dictionary<long, Codice.CM.Server.Acl> securedItemAclByItemId =
                new Dictionary<long, Codice.CM.Server.Acl>(securedItemAclIdByItemId.Count);

            foreach (KeyValuePair<long, long> pair in securedItemAclIdByItemId)
            {
                securedItemAclByItemId.Add(pair.Key, aclRetriever.GetRepAcl(orgId, repId, pair.Value));
            }

            return securedItemAclByItemId;
        }

        /// <summary>
        /// A cached parent is reused. Without one, the parent's ACL chain is rebuilt from the
        /// secured items along its path.
        /// </summary>
        static ItemSecurityInfo CalculateItemSecurityInfo(
            long itemId,
            long parentItemId,
            Dictionary<long, long> parentItemIdByItemId,
            AclInfo baseParentAclInfo,
            Dictionary<long, Codice.CM.Server.Acl> securedItemAclByItemId,
            HashSet<SEID> seidsToCheck,
            Dictionary<long, ItemSecurityInfo> itemSecurityInfoByItemId)
        {
            itemSecurityInfoByItemId.TryGetValue(parentItemId, out ItemSecurityInfo parentSecurityInfo);

            if (securedItemAclByItemId.TryGetValue(itemId, out Codice.CM.Server.Acl itemAcl))
            {
                Codice.CM.Server.Acl acl = itemAcl;
                AclInfo parentAclInfo = parentSecurityInfo?.AclInfo ??
                    CalculateItemAclInfo(parentItemId, parentItemIdByItemId, securedItemAclByItemId, baseParentAclInfo);

                return BuildItemSecurityInfo(BuiltItemAclInfo(acl, parentAclInfo), seidsToCheck);
            }
            else
            {
                return parentSecurityInfo ??
                    BuildItemSecurityInfo(
                        CalculateItemAclInfo(parentItemId, parentItemIdByItemId, securedItemAclByItemId, baseParentAclInfo),
                        seidsToCheck);
            }
        }

        /// <summary>
        /// Collects the secured ACLs from the item up to the root, then applies them from the root
        /// down. Example: root &gt; A(secured) &gt; B(secured) gives base &lt;- A &lt;- B. The walk
        /// stops at the first id missing from the map, including the -1 root marker.
        /// </summary>
        static AclInfo CalculateItemAclInfo(
            long itemId,
            Dictionary<long, long> parentItemIdByItemId,
            Dictionary<long, Codice.CM.Server.Acl> securedItemAclByItemId,
            AclInfo baseParentAclInfo)
        {
            Stack<Codice.CM.Server.Acl> aclsInPath = new Stack<Codice.CM.Server.Acl>();

            do
            {
                if (securedItemAclByItemId.TryGetValue(itemId, out Codice.CM.Server.Acl itemAcl))
                    aclsInPath.Push(itemAcl);
            }
            while (parentItemIdByItemId.TryGetValue(itemId, out itemId));

            while (aclsInPath.Count > 0)
            {
                baseParentAclInfo = BuiltItemAclInfo(aclsInPath.Pop(), baseParentAclInfo);
            }

            return baseParentAclInfo;
        }

        static ItemSecurityInfo BuildItemSecurityInfo(
            AclInfo itemAclInfo,
            HashSet<SEID> seidsToCheck)
        {
            Permission permission = PermissionCalculator.GetPermission(itemAclInfo, seidsToCheck);

            return new ItemSecurityInfo(itemAclInfo, permission);
        }

        /// <summary>
        /// The new ACL inherits only from parentAclInfo, which makes the chain linear.
        /// </summary>
        static AclInfo BuiltItemAclInfo(Codice.CM.Server.Acl itemAcl, AclInfo parentAclInfo)
        {
            AclInfo aclInfo = new AclInfo();
            aclInfo.AclId = itemAcl.AclId;
            aclInfo.Entries = itemAcl.Entries;
            aclInfo.Inheritance = new AclInfo[] { parentAclInfo };
            aclInfo.CreatorObject = new PermissionCalculator.SOTInfo(itemAcl.CreatorObject);
            return aclInfo;
        }

        CheckSecuredItemPermissions(
            AclInfo baseParentAclInfo,
            Dictionary<long, Codice.CM.Server.Acl> securedItemAclByItemId,
            HashSet<SEID> seidsToCheck)
        {
            mBaseParentAclInfo = baseParentAclInfo;
            mSecuredItemAclByItemId = securedItemAclByItemId;
            mSeidsToCheck = seidsToCheck;
        }

        readonly AclInfo mBaseParentAclInfo;
        readonly Dictionary<long, Codice.CM.Server.Acl> mSecuredItemAclByItemId;

        readonly HashSet<SEID> mSeidsToCheck;
        readonly Dictionary<long, ItemSecurityInfo> mItemSecurityInfoByItemId = new Dictionary<long, ItemSecurityInfo>();
    }
}
