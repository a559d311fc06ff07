/*
 * Routes the server's permission requests (object checks, check-in validation, tree and difference
 * pruning, merge checks) to the security checkers. One CheckPermission instance handles per-object
 * checks, and the tree-based operations go to static checkers. The tree-based operations pick one
 * of two models by repository type: WorkspaceStorage and Workbench use the secured-items checkers,
 * and every other type uses the secured-path checkers. The instance's SeidRetriever and
 * PermissionCalculator are shared by every call. Those calls also get the singleton ACL and
 * secured-path retrievers and, in most methods, the call registered on the current thread.
 */
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using PlasticPipe.Server;
using SecurityManager.CheckPerm;
using SecurityManager.CheckPerm.CheckSecuredItems;
using SecurityManager.CheckPerm.SecuredPathPrunedTrees;
using System;
using System.Collections.Generic;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Common.Workspaces;

namespace SecurityManager
{
    /// <summary>
    /// Implements both checking interfaces explicitly, so its methods are only reachable through an
    /// ICheckSOTPermission or Codice.CM.Server.ICheckPermission reference, never through the class
    /// type.
    /// </summary>
    internal class CheckPermissionFacade :
        ICheckSOTPermission,
        Codice.CM.Server.ICheckPermission
    {
        /// <summary>
        /// Builds the collaborators once per facade; every later call reuses them, so user and
        /// owner lookups all go through the User and Owner given here.
        /// </summary>
        internal CheckPermissionFacade(
            User user,
            Owner owner)
        {
            mSeidRetriever = new SeidRetriever(user, owner);

            // The calculator is created with a null argument, and the same instance is handed both
            // to CheckPermission and to every static checker below.
            mPermissionCalculator = new PermissionCalculator(null);

            mCheckPermission = new CheckPermission(
                AclRetriever.Default,
                mSeidRetriever,
                SecuredPathRetriever.Default,
                mPermissionCalculator);
        }

        /// <summary>
        /// Forwards a generic securable-object check using the caller's transaction id, unlike the
        /// interface methods below, which always use the implicit transaction.
        /// </summary>
        bool ICheckSOTPermission.CheckSOTPermission(
            uint orgId,
            SOT obj,
            Permissions permissions,
            Guid trId,
            SEID seid,
            string clientMachine)
        {
            // The method call is read from the calling thread, so it reflects whatever call was
            // registered on the thread running this request; the facade registers nothing itself.
            PlasticMethodCall psoiMethodCall = CallLog.GetMethodCallRegisteredOnCurrentThread();

            return mCheckPermission.CheckSOT(
                orgId, obj, trId, seid, clientMachine,
                permissions, psoiMethodCall);
        }

        /// <summary>
        /// Checks permissions on the repository server as a whole by building a fresh
        /// SOTRepositoryServer object for each call.
        /// </summary>
        bool Codice.CM.Server.ICheckPermission.CheckRepServerPermission(
            uint orgId,
            Permissions permissions,
            SEID seid,
            string clientMachine)
        {
            PlasticMethodCall psoiMethodCall = CallLog.GetMethodCallRegisteredOnCurrentThread();

            return mCheckPermission.CheckSOT(
                orgId,
                new SOTRepositoryServer(),
                Constants.IMPLICIT_TRANSACTION,
                seid,
                clientMachine,
                permissions,
                psoiMethodCall);
        }

        /// <summary>
        /// Wraps the trigger id in a SOTTrigger and checks it like any other securable object under
        /// the implicit transaction.
        /// </summary>
        bool Codice.CM.Server.ICheckPermission.CheckTriggerPermission(
            uint orgId,
            long triggerId,
            Permissions permissions,
            SEID seid,
            string clientMachine)
        {
            PlasticMethodCall psoiMethodCall = CallLog.GetMethodCallRegisteredOnCurrentThread();

            return mCheckPermission.CheckSOT(
                orgId,
                new SOTTrigger(triggerId),
                Constants.IMPLICIT_TRANSACTION,
                seid,
                clientMachine,
                permissions,
                psoiMethodCall);
        }

        /// <summary>
        /// Repository-level check in which CheckSOT is given only the repository id as the object.
        /// </summary>
        bool Codice.CM.Server.ICheckPermission.CheckRepositoryPermission(
            uint orgId,
            RepId repId,
            Permissions permissions,
            SEID seid,
            string clientMachine)
        {
            PlasticMethodCall psoiMethodCall = CallLog.GetMethodCallRegisteredOnCurrentThread();

            return mCheckPermission.CheckSOT(
                orgId,
                new SOTRepository(repId),
                Constants.IMPLICIT_TRANSACTION,
                seid,
                clientMachine,
                permissions,
                psoiMethodCall);
        }

        /// <summary>
        /// Same as the previous overload, but the already known repository owner is handed to
        /// CheckSOT next to the object.
        /// </summary>
        bool Codice.CM.Server.ICheckPermission.CheckRepositoryPermission(
            uint orgId,
            RepId repId,
            SEID repOwner,
            Permissions permissions,
            SEID seid,
            string clientMachine)
        {
            PlasticMethodCall psoiMethodCall = CallLog.GetMethodCallRegisteredOnCurrentThread();

            return mCheckPermission.CheckSOT(
                orgId,
                new SOTRepository(repId),
                repOwner,
                Constants.IMPLICIT_TRANSACTION,
                seid,
                clientMachine,
                permissions,
                psoiMethodCall);
        }

        /// <summary>
        /// Filters the repository list for the given user. It uses the organization's
        /// PermissionCache, which no other method here uses, and unlike the tree operations it is
        /// not timed.
        /// </summary>
        RepositoryInfo[] Codice.CM.Server.ICheckPermission.PruneRepositoryList(
            uint orgId,
            RepositoryInfo[] reps,
            SEID seid)
        {
            return PruneRepositoryList.Prune(
                orgId, reps, seid, mSeidRetriever,
                AclRetriever.Default,
                mPermissionCalculator,
                PermissionCache.Get(orgId),
                CallLog.GetMethodCallRegisteredOnCurrentThread());
        }

        /// <summary>
        /// Checks one object inside a repository, passing its ObjectType and the caller's
        /// transaction id to CheckRepObject.
        /// </summary>
        bool Codice.CM.Server.ICheckPermission.CheckRepObjectPermission(
            uint orgId,
            RepId repId,
            long objId,
            Permissions permissions,
            ObjectType type,
            Guid trId,
            SEID seid,
            string clientMachine)
        {
            PlasticMethodCall psoiMethodCall = CallLog.GetMethodCallRegisteredOnCurrentThread();
            return mCheckPermission.CheckRepObject(
                orgId, repId, objId, trId, seid, clientMachine,
                permissions, psoiMethodCall, type);
        }

        /// <summary>
        /// Overload for callers that already know the object's owner and ACL id; both are passed
        /// straight to CheckRepObject with no transaction id.
        /// </summary>
        bool Codice.CM.Server.ICheckPermission.CheckRepObjectPermission(
            uint orgId,
            RepId repId,
            long objId,
            SEID objOwner,
            long aclId,
            Permissions permissions,
            SEID seid,
            string clientMachine)
        {
            PlasticMethodCall psoiMethodCall = CallLog.GetMethodCallRegisteredOnCurrentThread();
            return mCheckPermission.CheckRepObject(
                orgId, repId, objId, objOwner, aclId, seid,
                clientMachine, permissions, psoiMethodCall);
        }

        /// <summary>
        /// Batch form that forwards the three lists unchanged to CheckRepObjects and returns its
        /// list of results as is.
        /// </summary>
        List<bool> Codice.CM.Server.ICheckPermission.CheckRepObjectsPermission(
            uint orgId,
            RepId repId,
            List<long> objIds,
            List<SEID> objOwners,
            List<long> aclIds,
            Permissions permissions,
            SEID seid,
            string clientMachine)
        {
            PlasticMethodCall psoiMethodCall = CallLog.GetMethodCallRegisteredOnCurrentThread();
            return mCheckPermission.CheckRepObjects(
                orgId, repId, objIds, objOwners, aclIds, seid,
                clientMachine, permissions, psoiMethodCall);
        }

        /// <summary>
        /// Validates a changed tree for the user. It returns nothing, so whatever the chosen
        /// checker does on a denial passes straight to the caller, and the finally block still logs
        /// the timing.
        /// </summary>
        void Codice.CM.Server.ICheckPermission.CheckPermission(
            uint orgId,
            RepId repId,
            RepositoryType repType,
            long brId,
            ChangedNode chgTree,
            Guid trId,
            SEID seid)
        {
            // TickCount is sampled before the work so the finally block can measure the call even
            // when a checker throws.
            int startTicks = Environment.TickCount;

            try
            {
                // Workspace-storage and workbench repositories use secured items rather than
                // secured paths; every other repository type falls through to the secured-path
                // checker.
                if (repType == RepositoryType.WorkspaceStorage
                    || repType == RepositoryType.Workbench)
                {
                    CheckChangesPermissionsBySecuredItems.CheckPermissions(
                        orgId, repId, brId, chgTree, seid, mSeidRetriever,
                        AclRetriever.Default, mPermissionCalculator,
                        GetApplyingSecuredItemAclIdByItemId.Default);
                    // Without this return the secured-path checker would also run on a
                    // workspace-storage or workbench tree.
                    return;
                }

                ChangesPermissionsChecker.CheckChanges(
                    orgId, repId, brId, trId, seid, chgTree, mSeidRetriever,
                    AclRetriever.Default, SecuredPathRetriever.Default,
                    mPermissionCalculator);
            }
            finally
            {
                int elapsed = Environment.TickCount - startTicks;
                // Only slow calls are logged. For example, a start of 5000 ticks and an end of
                // 5150 give 150 ms, which is logged, while an elapsed 99 ms is not.
                if (elapsed >= 100)
                {
                    mLog.DebugFormat("ChangedTree CheckPermission {0} ms", elapsed);
                }
            }
        }

        /// <summary>
        /// Same dispatch as CheckPermission, but the chosen checker returns a list of check-in
        /// exceptions for the caller to inspect.
        /// </summary>
        List<CheckinException> Codice.CM.Server.ICheckPermission.GetCheckinSecurityExceptions(
            uint orgId,
            RepId repId,
            RepositoryType repType,
            long brId,
            ChangedNode tree,
            Guid trId,
            SEID seid)
        {
            int startTicks = Environment.TickCount;

            try
            {
                if (repType == RepositoryType.WorkspaceStorage
                    || repType == RepositoryType.Workbench)
                {
                    return CheckChangesPermissionsBySecuredItems.GetMissingPermissionsErrors(
                        orgId, repId, brId, tree, seid, mSeidRetriever,
                        AclRetriever.Default, mPermissionCalculator,
                        GetApplyingSecuredItemAclIdByItemId.Default);
                }

                return ChangesPermissionsChecker.GetCheckinSecurityExceptions(
                    orgId, repId, brId, trId, seid, tree, mSeidRetriever,
                    AclRetriever.Default, SecuredPathRetriever.Default,
                    mPermissionCalculator);
            }
            finally
            {
                int elapsed = Environment.TickCount - startTicks;
                if (elapsed >= 100)
                {
                    mLog.DebugFormat("ChangedTree GetCheckinSecurityExceptions {0} ms", elapsed);
                }
            }
        }

        /// <summary>
        /// Returns the tree as the chosen pruner leaves it for this user. The secured-items path
        /// also receives the changeset id and a parent-item lookup, which the secured-path pruner
        /// does not take.
        /// </summary>
        TreeNode Codice.CM.Server.ICheckPermission.PruneTree(
            uint orgId,
            RepId repId,
            RepositoryType repType,
            long brId,
            long csetId,
            string rootPath,
            TreeNode tree,
            SEID treeOwner,
            SEID seid)
        {
            int startTicks = Environment.TickCount;

            try
            {
                if (repType == RepositoryType.WorkspaceStorage
                    || repType == RepositoryType.Workbench)
                {
                    // The false flag here matches the one passed to GetParentItemIdsFromPath in
                    // CheckNeedsTreePruning, so both routes look up parent items the same way.
                    return PruneTreeBySecuredItems.Prune(
                        orgId, repId, brId, csetId, rootPath, false,
                        tree, treeOwner, seid, mSeidRetriever, AclRetriever.Default,
                        mPermissionCalculator,
                        GetApplyingSecuredItemAclIdByItemId.Default,
                        GetParenItemIdsFromPath.Default);
                }

                return SecuredPathTreePruner.PruneTree(
                    orgId, repId, rootPath, tree, brId, seid, treeOwner, mSeidRetriever,
                    AclRetriever.Default, SecuredPathRetriever.Default,
                    mPermissionCalculator);
            }
            finally
            {
                int elapsed = Environment.TickCount - startTicks;
                if (elapsed >= 100)
                {
                    mLog.DebugFormat("PruneTree {0} ms", elapsed);
                }
            }
        }

        /// <summary>
        /// Tells the caller whether PruneTree would be needed, using the same repository-type
        /// dispatch.
        /// </summary>
        bool Codice.CM.Server.ICheckPermission.CheckNeedsTreePruning(
            uint orgId,
            RepId repId,
            RepositoryType repType,
            long brId,
            long csetId,
            string rootPath,
            TreeNode tree,
            SEID treeOwner,
            SEID seid)
        {
            int startTicks = Environment.TickCount;

            try
            {
                // Administrators short-circuit to false before any ACL or tree work; the finally
                // block still times the call.
                if (mSeidRetriever.IsAdministrator(orgId, seid))
                    return false;

                if (repType == RepositoryType.WorkspaceStorage
                    || repType == RepositoryType.Workbench)
                {
                    // At the root ("/") no parent item ids are passed (null). For any other root
                    // path, the parent item ids are queried for that path at csetId.
                    return PruneTreeBySecuredItems.IsPruneNeeded(
                        orgId, repId, brId, tree,
                        rootPath == "/"
                            ? null
                            : DataQueryFactory.Get().GetParentItemIdsFromPath(
                                orgId, repId, csetId, rootPath, false),
                        treeOwner, seid, mSeidRetriever, AclRetriever.Default,
                        mPermissionCalculator,
                        GetApplyingSecuredItemAclIdByItemId.Default);
                }

                return SecuredPathTreePruner.CheckNeedsTreePruning(
                    orgId, repId, rootPath, tree, brId, seid, treeOwner, mSeidRetriever,
                    AclRetriever.Default, SecuredPathRetriever.Default,
                    mPermissionCalculator);
            }
            finally
            {
                int elapsed = Environment.TickCount - startTicks;
                if (elapsed >= 100)
                {
                    mLog.DebugFormat("CheckNeedsTreePruning {0} ms", elapsed);
                }
            }
        }

        /// <summary>
        /// Variant for a tree with no branch. It passes -1L as the branch id and the requesting
        /// user as both tree owner and user, and takes the parent item ids from the caller rather
        /// than querying them.
        /// </summary>
        bool Codice.CM.Server.ICheckPermission.CheckNeedsVirtualTreePruning(
            uint orgId,
            RepId repId,
            RepositoryType repType,
            string rootPath,
            TreeNode tree,
            List<long> relativeParentItemIds,
            SEID seid)
        {
            int startTicks = Environment.TickCount;

            try
            {
                // Administrators need no pruning, so the answer is false without touching ACLs.
                if (mSeidRetriever.IsAdministrator(orgId, seid))
                    return false;

                if (repType == RepositoryType.WorkspaceStorage
                    || repType == RepositoryType.Workbench)
                {
                    return PruneTreeBySecuredItems.IsPruneNeeded(
                        orgId, repId, -1L, tree, relativeParentItemIds, seid, seid,
                        mSeidRetriever, AclRetriever.Default, 
                        mPermissionCalculator,
                        GetApplyingSecuredItemAclIdByItemId.Default);
                }

                return SecuredPathTreePruner.CheckNeedsTreePruning(
                    orgId, repId, rootPath, tree, -1L, seid, seid, mSeidRetriever,
                    AclRetriever.Default, SecuredPathRetriever.Default,
                    mPermissionCalculator);
            }
            finally
            {
                int elapsed = Environment.TickCount - startTicks;
                if (elapsed >= 100)
                {
                    // The log text is the same as in CheckNeedsTreePruning, so slow calls of
                    // either method produce identical entries.
                    mLog.DebugFormat("CheckNeedsTreePruning {0} ms", elapsed);
                }
            }
        }

        /// <summary>
        /// Filters a list of differences against the destination tree's owner and permissions.
        /// bDontAllowPrune is forwarded unchanged to whichever checker is chosen.
        /// </summary>
        List<Difference> Codice.CM.Server.ICheckPermission.PruneDifferences(
            uint orgId,
            RepId repId,
            RepositoryType repType,
            long brId,
            long dstCsetId,
            string rootPath,
            List<Difference> diffs,
            TreeNode dstTree,
            SEID dstOwner,
            bool bDontAllowPrune,
            SEID seid)
        {
            int startTicks = Environment.TickCount;

            try
            {
                if (repType == RepositoryType.WorkspaceStorage
                    || repType == RepositoryType.Workbench)
                {
                    return FilterDifferencesBySecuredItems.Filter(
                        orgId, repId, brId,
                        dstCsetId,
                        rootPath, false,
                        diffs,
                        bDontAllowPrune,
                        dstTree,
                        dstOwner,
                        seid,
                        mSeidRetriever, AclRetriever.Default,
                        mPermissionCalculator,
                        GetApplyingSecuredItemAclIdByItemId.Default,
                        GetParenItemIdsFromPath.Default);
                }

                return SecuredPathDifferencesPruner.PruneDifferences(
                    orgId, repId, rootPath, diffs, brId, seid, dstOwner, mSeidRetriever,
                    AclRetriever.Default, SecuredPathRetriever.Default,
                    mPermissionCalculator, bDontAllowPrune);
            }
            finally
            {
                int elapsed = Environment.TickCount - startTicks;
                if (elapsed >= 100)
                {
                    mLog.DebugFormat("PruneDifferences {0} ms", elapsed);
                }
            }
        }

        /// <summary>
        /// Checks a merge result for the user with both branch owners. It returns nothing, so a
        /// denial reaches the caller only through the chosen checker.
        /// </summary>
        void Codice.CM.Server.ICheckPermission.CheckMergeResultPermissions(
            uint orgId,
            RepId repId,
            RepositoryType repType,
            long srcBrId,
            long dstBrId,
            SEID srcOwner,
            SEID dstOwner,
            MergeTreeResult merges,
            TreeNode srcTree,
            TreeNode dstTree,
            SEID seid)
        {
            int startTicks = Environment.TickCount;

            try
            {
                if (repType == RepositoryType.WorkspaceStorage
                    || repType == RepositoryType.Workbench)
                {
                    // The secured-items checker receives both source and destination trees.
                    CheckMergeResultPermissionsBySecuredItems.CheckPermissions(
                        orgId, repId, srcBrId, dstBrId, srcOwner, dstOwner,
                        merges, srcTree, dstTree, seid, mSeidRetriever, AclRetriever.Default,
                        mPermissionCalculator,
                        GetApplyingSecuredItemAclIdByItemId.Default);
                    return;
                }

                // The secured-path checker receives only the destination tree; srcTree is not used
                // on this route.
                SecuredPathMergeResultPermissionsChecker.
                    CheckMergeResultPermissions(
                        orgId, repId, srcBrId, dstBrId, srcOwner, dstOwner,
                        merges, dstTree, seid, mSeidRetriever, AclRetriever.Default,
                        SecuredPathRetriever.Default, mPermissionCalculator);
            }
            finally
            {
                int elapsed = Environment.TickCount - startTicks;
                if (elapsed >= 100)
                {
                    mLog.DebugFormat("CheckMergeResultPermissions {0} ms", elapsed);
                }
            }
        }

        /// <summary>
        /// Has no repository-type dispatch: moved-item collisions are always checked with the
        /// secured-path checker, whatever the repository type.
        /// </summary>
        void Codice.CM.Server.ICheckPermission.CheckMovedSecuredPathsCollisions(
            uint orgId,
            RepId repId,
            long brId,
            IList<long> movedItemsIds,
            ChangedNode chgTree,
            TreeNode serverTree,
            SEID treeOwner,
            SEID seid)
        {
            int startTicks = Environment.TickCount;

            try
            {
                SecuredPathMovedCollissionsChecker.CheckMovedCollissions(
                    orgId, repId, brId, movedItemsIds, chgTree, serverTree, treeOwner, seid,
                    mSeidRetriever, AclRetriever.Default, SecuredPathRetriever.Default,
                    mPermissionCalculator);
            }
            finally
            {
                int elapsed = Environment.TickCount - startTicks;
                if (elapsed >= 100)
                {
                    mLog.DebugFormat("CheckMovedSecuredPathsCollisions {0} ms", elapsed);
                }
            }
        }

        /// <summary>
        /// Returns false for administrators. For anyone else it returns true whenever any secured
        /// path on the branch is hidden from the user.
        /// </summary>
        bool Codice.CM.Server.ICheckPermission.IsPathPermissionsCheckNeeded(
            uint orgId,
            RepId repId,
            long brId,
            SEID treeOwner,
            SEID seid)
        {
            int startTicks = Environment.TickCount;

            try
            {
                if (mSeidRetriever.IsAdministrator(orgId, seid))
                    return false;

                PathVisibilityChecker visibilityChecker = PathVisibilityChecker.BuildVisibilityChecker(
                    orgId, repId, brId, seid, treeOwner, mSeidRetriever,
                    AclRetriever.Default,
                    SecuredPathRetriever.Default,
                    mPermissionCalculator);

                // Negated because the checker reports full visibility. For example, if
                // AreAllPathsVisible returns true, no path check is needed and false is returned.
                return !visibilityChecker.AreAllPathsVisible(orgId);
            }
            finally
            {
                int elapsed = Environment.TickCount - startTicks;
                if (elapsed >= 100)
                {
                    mLog.DebugFormat("IsPathPermissionsCheckNeeded {0} ms", elapsed);
                }
            }
        }

        /// <summary>
        /// Checks read permission on a single path. It is not timed and always asks for
        /// Permissions.read, whatever the caller needs afterwards.
        /// </summary>
        void Codice.CM.Server.ICheckPermission.CheckPathReadPermission(
            uint orgId,
            RepId repId,
            long brId,
            bool bIgnoreCase,
            string path,
            SEID owner,
            SEID seid,
            string clientMachine)
        {
            SOTPath sotPath = new SOTPath(repId, path, brId);
            // A branch id of -1 means there is no branch, so no branch ACL is fetched and null is
            // passed to CheckPath. For example, brId 42 loads the ACL of branch 42.
            Acl acl = brId != -1 ? mCheckPermission.GetBranchAcl(orgId, repId, brId) : null;
            mCheckPermission.CheckPath(
                orgId, sotPath, seid, clientMachine, Permissions.read, acl, owner, bIgnoreCase);
        }

        /// <summary>
        /// Filters workspace UVCS connections for a user. Main-branch info, the root item id and
        /// changeset trees come from the default delegates, so each can be swapped in tests of the
        /// filter.
        /// </summary>
        List<UvcsConnectionInfo> Codice.CM.Server.ICheckPermission.
            FilterWorkspaceUvcsConnections(
                uint orgId,
                Codice.CM.Common.RepId repId,
                List<UvcsConnectionInfo> uvcsConnections,
                SEID user)
        {
            int startTicks = Environment.TickCount;

            try
            {
                return FilterWorkspaceUvcsConnections.Filter(
                    orgId, repId, uvcsConnections, user, mSeidRetriever,
                    AclRetriever.Default, mPermissionCalculator,
                    GetApplyingSecuredItemAclIdByItemId.Default,
                    FilterWorkspaceUvcsConnections.GetMainBranchInfo.Default,
                    FilterWorkspaceUvcsConnections.GetRootItemId.Default,
                    FilterWorkspaceUvcsConnections.GetChangesetTree.Default);
            }
            finally
            {
                int elapsed = Environment.TickCount - startTicks;
                if (elapsed >= 100)
                {
                    mLog.DebugFormat("FilterWorkspaceUvcsConnections {0} ms", elapsed);
                }
            }
        }

        /// <summary>
        /// Serves secured paths to the checkers through the data layer. Its private constructor
        /// leaves Default as the only instance.
        /// </summary>
        internal class SecuredPathRetriever : CheckPermission.ISecuredPathRetriever
        {
            private SecuredPathRetriever()
            {
            }

            /// <summary>
            /// Path-specific lookup. The case flag and path go straight to the secured-path query,
            /// which is fetched from DataQueryFactory on every call.
            /// </summary>
            IList<SecuredPathInfo> CheckPermission.ISecuredPathRetriever.GetRelatedSecuredPaths(
                uint orgId, Codice.CM.Common.RepId repId, long brId, bool bIgnoreCase, string path)
            {
                return DataQueryFactory.GetSecuredPathQuery().GetRelatedSecuredPaths(
                    orgId, repId, brId, bIgnoreCase, path);
            }

            /// <summary>
            /// Branch-wide lookup that returns the secured paths related to the branch without
            /// filtering by path.
            /// </summary>
            IList<SecuredPathInfo> CheckPermission.ISecuredPathRetriever.GetRelatedSecuredPaths(
                uint orgId, Codice.CM.Common.RepId repId, long brId)
            {
                return DataQueryFactory.GetSecuredPathQuery().GetRelatedSecuredPaths(
                    orgId, repId, brId);
            }

            /// <summary>
            /// The shared instance passed to CheckPermission and to the secured-path checkers
            /// throughout the facade.
            /// </summary>
            internal static readonly CheckPermission.ISecuredPathRetriever Default =
                new SecuredPathRetriever();
        }

        /// <summary>
        /// Adapts the User and Owner services to the interface the checkers expect; every member
        /// forwards one call.
        /// </summary>
        internal class SeidRetriever : CheckPermission.IPermissionSeidRetriever
        {
            internal SeidRetriever(
                User user,
                Owner owner)
            {
                mUser = user;
                mOwner = owner;
            }

            /// <summary>
            /// Owner lookup is the only member that goes to Owner; the other four go to User.
            /// </summary>
            public SEID GetOwner(uint orgId, Codice.CM.Server.SOT obj, ObjectType type, Guid trId)
            {
                return mOwner.GetOwner(orgId, obj, type, trId);
            }

            public void CheckUserCanLogin(SEID seid, PlasticMethodCall methodCall)
            {
                mUser.CheckUserCanLogin(seid, methodCall);
            }

            public bool IsAdministrator(uint orgId, SEID seid)
            {
                return mUser.IsAdministrator(orgId, seid);
            }

            public bool IsOwner(SEID objectOwner, SEID ownerToCheck)
            {
                return mUser.IsOwner(objectOwner, ownerToCheck);
            }

            /// <summary>
            /// Forwards to User.GetSeidGroups; only the casing of the method name differs.
            /// </summary>
            public IList<SEID> GetSEIDGroups(SEID seid)
            {
                return mUser.GetSeidGroups(seid);
            }

            readonly User mUser;
            readonly Owner mOwner;
        }

        /// <summary>
        /// Assigned only in the constructor; the retriever and calculator are also passed to the
        /// static checkers, so every call from this facade uses the same two instances.
        /// </summary>
        SeidRetriever mSeidRetriever;
        PermissionCalculator mPermissionCalculator;
        CheckPermission mCheckPermission;

        /// <summary>
        /// One static logger shared by all facades. It records only calls that take 100 ms or more,
        /// at debug level.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Security");
    }

    /// <summary>
    /// Looks up ACLs for the checkers. It has a single Default instance, which the facade passes to
    /// CheckPermission and to the static checkers.
    /// </summary>
    internal class AclRetriever : CheckPermission.IAclRetriever
    {
        private AclRetriever()
        {
        }

        /// <summary>
        /// Object ACLs are read through the AclStore singleton, with or without an explicit ACL id.
        /// </summary>
        Acl CheckPermission.IAclRetriever.GetAcl(uint orgId, Codice.CM.Server.SOT sot)
        {
            return AclStore.Get().GetAcl(orgId, sot);
        }

        Acl CheckPermission.IAclRetriever.GetAcl(uint orgId, Codice.CM.Server.SOT sot, long aclId)
        {
            return AclStore.Get().GetAcl(orgId, sot, aclId);
        }

        /// <summary>
        /// Repository ACLs by id are read from the data query layer directly, not through AclStore
        /// as the other two lookups are.
        /// </summary>
        Acl CheckPermission.IAclRetriever.GetRepAcl(uint orgId, RepId repId, long aclId)
        {
            return Codice.CM.Data.DataQueryFactory.GetAclQuery().GetRepAcl(orgId, repId, aclId);
        }

        internal static readonly CheckPermission.IAclRetriever Default = new AclRetriever();
    }
}
