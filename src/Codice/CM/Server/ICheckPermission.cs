/*
 * Declares permission checks for repository servers, triggers, repositories, repository objects,
 * trees, differences, merges, paths and workspace connections. Each of the nineteen members takes
 * the organization id first, and all but FilterWorkspaceUvcsConnections take the caller as a SEID
 * named seid. Members come in three shapes: bool checks; void checks, which can signal a denial
 * only through an exception or another side effect; and pruning or filtering calls that return a
 * value of the same type as their input.
 */
namespace Codice.CM.Server
{
    public interface ICheckPermission
    {
        /// <summary>
        /// Organization-wide check: there is no repository id, only the requested Permissions, the
        /// caller and the client machine.
        /// </summary>
        bool CheckRepServerPermission(
            uint orgId,
            Codice.CM.Common.Permissions permissions,
            Codice.CM.Common.SEID seid,
            string clientMachine);

        /// <summary>
        /// Same shape as CheckRepServerPermission, with a trigger id added.
        /// </summary>
        bool CheckTriggerPermission(
            uint orgId,
            long triggerId,
            Codice.CM.Common.Permissions permissions,
            Codice.CM.Common.SEID seid,
            string clientMachine);

        /// <summary>
        /// Repository check without an owner; the overload below takes the repository owner SEID as
        /// an extra argument.
        /// </summary>
        bool CheckRepositoryPermission(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Permissions permissions,
            Codice.CM.Common.SEID seid,
            string clientMachine);

        bool CheckRepositoryPermission(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.SEID repOwner,
            Codice.CM.Common.Permissions permissions,
            Codice.CM.Common.SEID seid,
            string clientMachine);

        /// <summary>
        /// Takes an array of RepositoryInfo and returns an array of the same type for the given
        /// seid. There is no Permissions argument, so the permission tested is fixed by the
        /// implementation.
        /// </summary>
        Codice.CM.Common.RepositoryInfo[] PruneRepositoryList(
            uint orgId,
            Codice.CM.Common.RepositoryInfo[] reps,
            Codice.CM.Common.SEID seid);

        /// <summary>
        /// Object check by object id, ObjectType and transaction id; the overload below replaces
        /// type and trId with the object's owner and an ACL id.
        /// </summary>
        bool CheckRepObjectPermission(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long objId,
            Codice.CM.Common.Permissions permissions,
            Codice.CM.Common.ObjectType type,
            System.Guid trId,
            Codice.CM.Common.SEID seid,
            string clientMachine);

        bool CheckRepObjectPermission(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long objId,
            Codice.CM.Common.SEID objOwner,
            long aclId,
            Codice.CM.Common.Permissions permissions,
            Codice.CM.Common.SEID seid,
            string clientMachine);

        /// <summary>
        /// Batch form of the owner-and-ACL overload. Ids, owners and ACL ids come as three separate
        /// lists, so entries can be matched only by index, and the result is a List&lt;bool&gt;.
        /// </summary>
        System.Collections.Generic.List<bool> CheckRepObjectsPermission(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Collections.Generic.List<long> objIds,
            System.Collections.Generic.List<Codice.CM.Common.SEID> objOwners,
            System.Collections.Generic.List<long> aclIds,
            Codice.CM.Common.Permissions permissions,
            Codice.CM.Common.SEID seid,
            string clientMachine);

        /// <summary>
        /// Void check of a ChangedNode tree on a branch within a transaction.
        /// GetCheckinSecurityExceptions takes exactly the same arguments and returns a list of
        /// CheckinException instead.
        /// </summary>
        void CheckPermission(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.RepositoryType repType,
            long brId,
            Codice.CM.Common.Tree.ChangedNode tree,
            System.Guid trId,
            Codice.CM.Common.SEID seid);

        System.Collections.Generic.List<Codice.CM.Common.Tree.CheckinException> GetCheckinSecurityExceptions(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.RepositoryType repType,
            long brId,
            Codice.CM.Common.Tree.ChangedNode tree,
            System.Guid trId,
            Codice.CM.Common.SEID seid);

        /// <summary>
        /// Returns a TreeNode built from the given tree, changeset, root path and tree owner.
        /// CheckNeedsTreePruning takes exactly these arguments and returns bool, so a caller can
        /// ask it before calling this.
        /// </summary>
        Codice.CM.Common.Tree.TreeNode PruneTree(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.RepositoryType repType,
            long brId,
            long csetId,
            string rootPath,
            Codice.CM.Common.Tree.TreeNode tree,
            Codice.CM.Common.SEID treeOwner,
            Codice.CM.Common.SEID seid);

        bool CheckNeedsTreePruning(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.RepositoryType repType,
            long brId,
            long csetId,
            string rootPath,
            Codice.CM.Common.Tree.TreeNode tree,
            Codice.CM.Common.SEID treeOwner,
            Codice.CM.Common.SEID seid);

        /// <summary>
        /// Variant of CheckNeedsTreePruning with no branch, changeset or owner; it takes a list of
        /// relativeParentItemIds instead.
        /// </summary>
        bool CheckNeedsVirtualTreePruning(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.RepositoryType repType,
            string rootPath,
            Codice.CM.Common.Tree.TreeNode tree,
            System.Collections.Generic.List<long> relativeParentItemIds,
            Codice.CM.Common.SEID seid);

        /// <summary>
        /// Takes the diffs with the destination changeset, tree and owner and returns a list of the
        /// same type; bDontAllowPrune is a flag chosen by the caller.
        /// </summary>
        System.Collections.Generic.List<Codice.CM.Common.Merge.Difference> PruneDifferences(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.RepositoryType repType,
            long brId,
            long dstCsetId,
            string rootPath,
            System.Collections.Generic.List<Codice.CM.Common.Merge.Difference> diffs,
            Codice.CM.Common.Tree.TreeNode dstTree,
            Codice.CM.Common.SEID dstOwner,
            bool bDontAllowPrune,
            Codice.CM.Common.SEID seid);

        /// <summary>
        /// Void check over a MergeTreeResult that takes both sides of the merge: source and
        /// destination branch ids, owners and trees.
        /// </summary>
        void CheckMergeResultPermissions(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.RepositoryType repType,
            long srcBrId,
            long dstBrId,
            Codice.CM.Common.SEID srcOwner,
            Codice.CM.Common.SEID dstOwner,
            Codice.CM.Common.Merge.MergeTreeResult merges,
            Codice.CM.Common.Tree.TreeNode srcTree,
            Codice.CM.Common.Tree.TreeNode dstTree,
            Codice.CM.Common.SEID seid);

        /// <summary>
        /// Void check that takes the ids of moved items with both the ChangedNode and the server
        /// TreeNode for one branch.
        /// </summary>
        void CheckMovedSecuredPathsCollisions(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long brId,
            System.Collections.Generic.IList<long> movedItemsIds,
            Codice.CM.Common.Tree.ChangedNode chgTree,
            Codice.CM.Common.Tree.TreeNode serverTree,
            Codice.CM.Common.SEID treeOwner,
            Codice.CM.Common.SEID seid);

        /// <summary>
        /// Bool query for a branch and tree owner with no path argument; CheckPathReadPermission
        /// below takes a single path.
        /// </summary>
        bool IsPathPermissionsCheckNeeded(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long brId,
            Codice.CM.Common.SEID treeOwner,
            Codice.CM.Common.SEID seid);

        /// <summary>
        /// Void read check on one path; the case-sensitivity flag comes from the caller.
        /// </summary>
        void CheckPathReadPermission(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long brId,
            bool bIgnoreCase,
            string path,
            Codice.CM.Common.SEID owner,
            Codice.CM.Common.SEID seid,
            string clientMachine);

        /// <summary>
        /// Takes a list of UvcsConnectionInfo named result and returns a list of the same type. It
        /// is the only member whose caller SEID is named user.
        /// </summary>
        System.Collections.Generic.List<Codice.CM.Common.Workspaces.UvcsConnectionInfo> FilterWorkspaceUvcsConnections(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Collections.Generic.List<Codice.CM.Common.Workspaces.UvcsConnectionInfo> result,
            Codice.CM.Common.SEID user);
    }
}
