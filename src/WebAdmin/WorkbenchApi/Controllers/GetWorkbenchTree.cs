/*
 * Returns the item tree of one workbench changeset below a path, with each entry's owner shown as
 * a resolved name. GetTree normalizes the path and tree options. Then, inside an authenticated
 * call, it fetches the tree from the item handler, collects the owner SEIDs with GetSeids,
 * resolves them in one batch and converts the nodes with BuildTree. BuildTree and GetSeids both
 * walk the tree breadth-first with a queue instead of recursion.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class GetWorkbenchTree
    {
        internal static WorkbenchTreeResponse GetTree(
            string organization,
            RepId workbenchRepId,
            long csetId,
            string path,
            bool recurse,
            bool ignoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            // Trailing slashes are removed and a leading slash is added. For example, "src/lib/"
            // becomes "/src/lib", and "/", "///" or "" all become "/". A null path throws
            // NullReferenceException at TrimEnd.
            path = path.TrimEnd('/');
            if (string.IsNullOrEmpty(path))
                path = "/";

            if (!path.StartsWith("/"))
                path = "/" + path;

            // The flags combine: with recurse and ignoreCase both true the options are Recursive |
            // IgnoreCase, and with both false they stay None.
            TreeOptions options = TreeOptions.None;

            if (recurse)
                options |= TreeOptions.Recursive;

            if (ignoreCase)
                options |= TreeOptions.IgnoreCase;

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall, delegate
            {
                TreeNode tree = GetItemHandler().GetChangesetTree(
                    orgId, workbenchRepId, csetId, path, options, trId, user, clientMachine);

                // A null tree from the handler gives a null response rather than an error.
                if (tree == null)
                    return null;

                SeidNameResolver seidNameResolver = new();
                // All owners are resolved in a single call before any entry is built, which lets
                // BuildEntry index the dictionary directly.
                Dictionary<SEID, string> seidNames = seidNameResolver.ResolveSeidNames(
                    organization, GetSeids(tree));

                return new WorkbenchTreeResponse { Tree = BuildTree(tree, seidNames) };
            });
        }

        /// <summary>
        /// Each queued pair holds a source node and its already-created entry. When dequeued, that
        /// entry's Children list is created and filled. Only children that have children of their
        /// own are queued, so leaves and a childless root keep Children unassigned.
        /// </summary>
        private static WorkbenchTreeResponse.TreeEntry BuildTree(
            TreeNode tree, Dictionary<SEID, string> solvedOwners)
        {
            WorkbenchTreeResponse.TreeEntry topLevel = BuildEntry(tree, solvedOwners);
            if (!tree.HasChildren)
                return topLevel;

            Queue<(TreeNode, WorkbenchTreeResponse.TreeEntry)> pendingNodes = new();
            pendingNodes.Enqueue((tree, topLevel));

            while (pendingNodes.Count > 0)
            {
                (TreeNode parentNode, WorkbenchTreeResponse.TreeEntry parentEntry) = pendingNodes.Dequeue();

                parentEntry.Children = new();
                foreach (TreeNode child in parentNode.Children)
                {
                    WorkbenchTreeResponse.TreeEntry childEntry = BuildEntry(child, solvedOwners);
                    parentEntry.Children.Add(childEntry);

                    if (child.HasChildren)
                        pendingNodes.Enqueue((child, childEntry));
                }
            }

            return topLevel;
        }

        /// <summary>
        /// Maps one node's revision info to an entry. Directory, symlink and text-file revisions
        /// map directly, and any other revision type is reported as BinaryFile. An empty hash gives
        /// a null Hash; otherwise the hash bytes are written as uppercase hexadecimal.
        /// </summary>
        private static WorkbenchTreeResponse.TreeEntry BuildEntry(
            TreeNode node, Dictionary<SEID, string> solvedOwners)
        {
            WorkbenchTreeResponse.TreeEntry currentEntry = new()
            {
                Name = node.Name,
                Revision = node.RevInfo.GUID,
                Size = node.RevInfo.Size,
                Type = node.RevInfo.Type switch
                {
                    EnumRevisionType.enDirectory =>
                        WorkbenchTreeResponse.DataType.Dir,
                    EnumRevisionType.enSymLink =>
                        WorkbenchTreeResponse.DataType.Symlink,
                    EnumRevisionType.enTextFile =>
                        WorkbenchTreeResponse.DataType.TextFile,
                    _ =>
                        WorkbenchTreeResponse.DataType.BinaryFile
                },
                UtcTimeStamp = node.RevInfo.UtcTimeStamp,
                Owner = solvedOwners[node.RevInfo.Owner],
                Hash = node.RevInfo.Hash.IsEmpty ? null :
                    new WorkbenchTreeResponse.HashInfo
                    {
                        Algorithm = node.RevInfo.Hash.HashAlgorithm,
                        Value = Convert.ToHexString(node.RevInfo.Hash.Hash)
                    }
            };

            return currentEntry;
        }

        /// <summary>
        /// Collects the owners of the root and every descendant. The HashSet keeps each owner once,
        /// so repeated owners are resolved a single time.
        /// </summary>
        private static HashSet<SEID> GetSeids(TreeNode tree)
        {
            HashSet<SEID> seids = new();

            seids.Add(tree.RevInfo.Owner);

            if (!tree.HasChildren)
                return seids;

            Queue<TreeNode> pendingNodes = new();
            pendingNodes.Enqueue(tree);

            while (pendingNodes.Count > 0)
            {
                TreeNode parentNode = pendingNodes.Dequeue();

                foreach (var child in parentNode.Children)
                {
                    seids.Add(child.RevInfo.Owner);

                    if (child.HasChildren)
                        pendingNodes.Enqueue(child);
                }
            }

            return seids;
        }

        /// <summary>
        /// Looks up the named external service and casts it to the branch handler interface.
        /// </summary>
        private static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }

        private static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }
    }
}
