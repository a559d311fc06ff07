/*
 * Answers a workspace tree request by normalizing the requested path, loading the latest tree of
 * the cloud workspace's main branch at that path, and returning it as a TreeResponse. When the
 * repository has no UVCS connection metadata, every node is reported with status None. Otherwise
 * the connection covering the path is chosen and its workspace tree and changed tree are located
 * at the same relative path. CalculateTree then walks the cloud tree breadth-first, pairs each
 * cloud child with a UVCS child of the same name, and derives a status flag set for it. Owner
 * names are resolved once up front into a map that every built entry reads.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Models.Responses;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class GetWorkspaceTree
    {
        /// <summary>
        /// A shared static LoadFilterRules instance; Get does not read it and always uses the
        /// loadFilterRules argument it receives.
        /// </summary>
        public static readonly BuildFilter.ILoadFilterRules DefaultLoadFilterRules = new LoadFilterRules();

        /// <summary>
        /// The organization id, transaction id and machine name are computed before the
        /// authenticated call and captured by the lambda, so GetTree runs with them only when
        /// RunForOrganization invokes that lambda.
        /// </summary>
        public static IActionResult Get(
            string organization,
            RepId cloudWkRepId,
            string path,
            bool recurse,
            bool ignoreCase,
            BuildFilter.ILoadFilterRules loadFilterRules,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // The same transaction id is passed to every GetLastChangesetTreeOnBranch call in
            // GetTree.
            Guid trId = Constants.IMPLICIT_TRANSACTION;

            string clientMachine = CmEnvironment.MachineName;

            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => GetTree(
                    organization,
                    orgId,
                    cloudWkRepId,
                    path,
                    recurse,
                    ignoreCase,
                    loadFilterRules,
                    trId,
                    user,
                    clientMachine),
                false);
        }

        static IActionResult GetTree(
            string organization,
            uint orgId,
            RepId cloudWkRepId,
            string path,
            bool recurse,
            bool ignoreCase,
            BuildFilter.ILoadFilterRules loadFilterRules,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Normalizes the path so the .plastic test and ForPath always see a rooted path: null
            // or "" becomes "/", and "src/a" becomes "/src/a".
            if (string.IsNullOrEmpty(path))
                path = "/";

            if (!path.StartsWith("/"))
                path = "/" + path;

            // The internal directory itself and anything below it return 404, while "/.plasticx"
            // passes because of the trailing slash in the prefix test.
            if (path == "/.plastic" ||
                path.StartsWith("/.plastic/"))
            {
                return new NotFoundResult();
            }

            BranchInfo brInfo = GetMainBranch.FromRep(
                orgId, cloudWkRepId, user);

            // The flags combine, so recurse=true and ignoreCase=false give Recursive only.
            TreeOptions opts = TreeOptions.None;
            if (recurse)
                opts |= TreeOptions.Recursive;
            if (ignoreCase)
                opts |= TreeOptions.IgnoreCase;

            // Get the last known content of the cloud workspace. A connected
            // workspace adds a '.plastic' directory with internal files (signals/filters)
            SelectorContent cloudWkTreeContent =
                GetItemHandler().GetLastChangesetTreeOnBranch(orgId,
                    cloudWkRepId, brInfo.Id, path, opts, trId, user,
                    clientMachine);

            // A missing selector or tree means nothing exists at the requested path.
            if (cloudWkTreeContent == null || cloudWkTreeContent.Tree == null)
                return new NotFoundResult();

            TreeNode cloudWkTree = cloudWkTreeContent.Tree;

            List<WorkspaceUvcsConnectionMetadata> metadata =
                GetWorkspaceUvcsConnectionMetadatas.Get(
                    orgId, cloudWkRepId, user);

            SeidNameResolver resolver = new();
            // GetSeids collects owners from the root and all its descendants. BuildEntryNode
            // looks up every emitted node's owner in this map, so any owner it reads must be
            // present here.
            Dictionary<SEID, string> resolvedSeids = resolver.ResolveSeidNames(
                organization,
                GetSeids(cloudWkTree));

            // No UVCS connection: the info is just the tree in the repository.
            if (metadata.Count == 0)
            {
                // Each entry in this tree, including the root, gets status None and no
                // ContentOnUVCS.
                return new OkObjectResult( new TreeResponse()
                {
                    Tree = GetWorkspaceTree.BuildTreeResponse.ForUnconnectedTree(cloudWkTree, resolvedSeids)
                });
            }

            // Any connection problem is returned as the ObjectResult that TryEnsureValidConnection
            // builds, before any UVCS tree is read.
            if (!CheckUvcsConnection.TryEnsureValidConnection(
                    metadata, out ObjectResult errorResult))
            {
                return errorResult;
            }

            // Identify the UVCS connection that contains the requested path
            WorkspaceUvcsConnectionMetadata workspaceMetadataForPath =
                GetWorkspaceUvcsConnectionMetadatas.ForPath(
                    path,
                    metadata,
                    ignoreCase);

            // uvcsPath is the part of the requested path that GetUvcsPathFromFullPath computes
            // relative to the connection's path; it is later used for node lookups, ignore
            // matching and child path building.
            ReadOnlySpan<char> uvcsPath =
                GetUvcsPathFromFullPath.AsSpan(path, workspaceMetadataForPath.Path);

            RepositoryInfo targetRepository =
                GetTargetRepositoryHandler(
                    workspaceMetadataForPath.Metadata.Server).GetRepositoryInfo(
                        workspaceMetadataForPath.Metadata.RepositoryId);

            // Ordinal or case-insensitive comparison is chosen once here and used for path lookups
            // and the filter, while nameComparer below keys the per-directory child index, so
            // matching stays consistent with ignoreCase.
            StringComparison comparison = ignoreCase
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            TreeNode uvcsWkTree = FindNode.FindNodeForPath(
                uvcsPath, workspaceMetadataForPath.Metadata.WorkspaceTree, comparison);

            WorkspaceTreeChangedNode uvcsChangedTree =
                FindChangedNode.FindNodeForPath<WorkspaceTreeChangedNode>(
                    uvcsPath, workspaceMetadataForPath.Metadata.ChangedTree, comparison);

            // We need to fetch an extra copy of the cloud workspace
            // for the '/' path since we might not have looked into the '/' path of
            // the cloud workspace, only '/.plastic' for instance...
            TreeNode cloudWkRootTree = path == "/"
                ? cloudWkTree
                : GetItemHandler().GetLastChangesetTreeOnBranch(
                    orgId,
                    cloudWkRepId,
                    brInfo.Id,
                    "/",
                    ignoreCase ? TreeOptions.IgnoreCase : TreeOptions.None,
                    trId,
                    user,
                    clientMachine).Tree;

            StringComparer nameComparer = ignoreCase
                ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

            // The filter is built from the root tree and the rules file name ignore.conf;
            // PathMatcher later tests UVCS-relative paths against it to tell Ignored from Private.
            Filter filter = BuildFilter.ForRules(
                loadFilterRules,
                orgId,
                cloudWkRepId,
                cloudWkRootTree,
                "ignore.conf",
                comparison,
                ignoreCase,
                user);

            // uvcsPath is passed as a string here because CalculateTree builds each child's path
            // by concatenation.
            return new OkObjectResult(new TreeResponse()
            {
                Tree = GetWorkspaceTree.CalculateTree(
                workspaceMetadataForPath.Metadata.Server,
                targetRepository.Name,
                targetRepository.Id.ToString(),
                uvcsPath.ToString(),
                cloudWkTree,
                uvcsWkTree,
                uvcsChangedTree,
                resolvedSeids,
                filter,
                comparison,
                nameComparer)
            });
        }

        /// <summary>
        /// One queued directory holds its UVCS-relative path, its cloud node, the matching UVCS
        /// workspace and changed nodes (null when there is no match), and the response entry that
        /// receives its children.
        /// </summary>
        readonly struct PendingCloudWkDir
        {
            internal readonly string UvcsPath;
            internal readonly TreeNode CloudWkNode;
            internal readonly TreeNode UvcsWkNode;
            internal readonly WorkspaceTreeChangedNode UvcsChangedNode;
            internal readonly TreeResponse.TreeEntry ResultEntry;

            internal PendingCloudWkDir(
                string uvcsPath,
                TreeNode cloudWkNode,
                TreeNode uvcsWkNode,
                WorkspaceTreeChangedNode uvcsChangedNode,
                TreeResponse.TreeEntry resultEntry)
            {
                UvcsPath = uvcsPath;
                CloudWkNode = cloudWkNode;
                UvcsWkNode = uvcsWkNode;
                UvcsChangedNode = uvcsChangedNode;
                ResultEntry = resultEntry;
            }
        }

        /// <summary>
        /// Builds the root entry first, then processes directories from a queue instead of
        /// recursing. For each cloud child it looks for a same-named UVCS child, builds the entry
        /// with ForNode, attaches it to the parent entry, and enqueues subdirectories. For example,
        /// if cloud dir "src" holds a.cs and b.cs and the UVCS node holds only a.cs, then a.cs is
        /// paired and gets a controlled status, while b.cs gets a null UVCS node and becomes
        /// Private or Ignored.
        /// </summary>
        static TreeResponse.TreeEntry CalculateTree(
            string uvcsServer,
            string uvcsRepName,
            string uvcsRepIdString,
            string uvcsPath,
            TreeNode cloudWkTree,
            TreeNode uvcsWkTree,
            WorkspaceTreeChangedNode uvcsChangedTree,
            Dictionary<SEID, string> owners,
            Filter ignoredFilter,
            StringComparison nameComparison,
            StringComparer nameComparer)
        {
            TreeResponse.TreeEntry rootNode = GetWorkspaceTree.BuildTreeResponse.ForNode(
                uvcsServer, uvcsRepName, uvcsRepIdString, uvcsPath,
                cloudWkTree, uvcsWkTree, uvcsChangedTree,
                ignoredFilter, owners);

            // A leaf root needs no walk and is returned on its own.
            if (!cloudWkTree.HasChildren)
                return rootNode;

            Queue<PendingCloudWkDir> pendingSearch =
                new Queue<PendingCloudWkDir>();

            pendingSearch.Enqueue(new PendingCloudWkDir(
                uvcsPath, cloudWkTree, uvcsWkTree, uvcsChangedTree, rootNode));

            while (pendingSearch.Count > 0)
            {
                PendingCloudWkDir currentDir = pendingSearch.Dequeue();

                // The index is rebuilt for each dequeued directory and keyed with nameComparer, so
                // child matching is case-insensitive when ignoreCase is set.
                Dictionary<string,TreeNode> uvcsWkNodeIndex =
                    BuildChildrenByNameIndex.ForWkNode(
                        currentDir.UvcsWkNode, nameComparer);

                foreach (TreeNode cloudWkNode in currentDir.CloudWkNode.Children)
                {
                    // Hide the cloud markers inside the UI!!
                    if (cloudWkNode.Name == ".plastic")
                        continue;

                    string nodePath = null;
                    TreeNode uvcsWkNode = null;
                    WorkspaceTreeChangedNode uvcsChangedNode = null;

                    if (uvcsWkNodeIndex.TryGetValue(
                            cloudWkNode.Name, out uvcsWkNode))
                    {
                        // We have already matched this node, so remove it
                        uvcsWkNodeIndex.Remove(cloudWkNode.Name);

                        // The changed node is looked up only for matched children, and unmatched
                        // children keep it null.
                        uvcsChangedNode =
                            FindChangedNode.GetChildByName<WorkspaceTreeChangedNode>(
                                currentDir.UvcsChangedNode, cloudWkNode.Name.AsSpan(),
                                nameComparison);
                    }

                    // For example, uvcsPath "/src" and child "a.cs" give "/src/a.cs", which is the
                    // path that is later matched against the ignore filter.
                    nodePath = currentDir.UvcsPath + "/" + cloudWkNode.Name;

                    TreeResponse.TreeEntry childNode = GetWorkspaceTree.BuildTreeResponse.ForNode(
                        uvcsServer, uvcsRepName, uvcsRepIdString, nodePath,
                        cloudWkNode, uvcsWkNode, uvcsChangedNode, ignoredFilter, owners);

                    GetWorkspaceTree.BuildTreeResponse.AddChildNode(
                        currentDir.ResultEntry, childNode);

                    // Unmatched directories are still enqueued, with null UVCS nodes, so their
                    // whole subtree is reported with Private or Ignored statuses.
                    if (cloudWkNode.HasChildren)
                        pendingSearch.Enqueue(new PendingCloudWkDir(
                            nodePath, cloudWkNode, uvcsWkNode, uvcsChangedNode, childNode));
                }
            }

            return rootNode;
        }

        /// <summary>
        /// Collects owners depth-first by recursion, so the stack depth follows the tree depth;
        /// duplicate owners are kept in the list handed to ResolveSeidNames.
        /// </summary>
        static List<SEID> GetSeids(TreeNode tree)
        {
            List<SEID> result = new();

            if (tree.RevInfo != null)
                result.Add(tree.RevInfo.Owner);

            if (!tree.HasChildren)
                return result;

            foreach (TreeNode child in tree.Children)
            {
                result.AddRange(GetSeids(child));
            }

            return result;
        }

        /// <summary>
        /// The ItemHandler service is looked up again on every call and is not cached.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        /// <summary>
        /// Gets the repository handler for the connection's server, either locally or remotely, as
        /// ServiceLocator decides.
        /// </summary>
        static IRepositoryHandler GetTargetRepositoryHandler(string server)
        {
            return ServiceLocator.GetServiceLocallyOrRemotely<IRepositoryHandler>(
                server,
                "RepositoryHandler",
                ServiceGarage.Get());
        }

        static class BuildTreeResponse
        {
            /// <summary>
            /// Walks the tree breadth-first like CalculateTree, but without UVCS pairing and
            /// without skipping children named .plastic.
            /// </summary>
            internal static TreeResponse.TreeEntry ForUnconnectedTree(
                TreeNode node,
                Dictionary<SEID, string> owners)
            {
                TreeResponse.TreeEntry entryResult = ForUnconnectedNode(
                    node, owners);

                if (!node.HasChildren)
                    return entryResult;

                Queue<PendingNode> pendingSearch =
                    new Queue<PendingNode>();
            
                pendingSearch.Enqueue(new PendingNode(node, entryResult));

                while (pendingSearch.Count > 0)
                {
                    PendingNode pendingNode = pendingSearch.Dequeue();
                    foreach (TreeNode childNode in pendingNode.Node.Children)
                    {
                        TreeResponse.TreeEntry childEntry =
                            ForUnconnectedNode(childNode, owners);

                        AddChildNode(pendingNode.ResultEntry, childEntry);

                        if (childNode.HasChildren)
                            pendingSearch.Enqueue(new PendingNode(childNode, childEntry));
                    }
                }

                return entryResult;
            }

            internal static TreeResponse.TreeEntry ForUnconnectedNode(
                TreeNode node,
                Dictionary<SEID, string> owners)
            {
                TreeResponse.TreeEntry result = BuildEntryNode(node, owners);
                result.StatusType = StatusType.None;
                return result;
            }

            /// <summary>
            /// ContentOnUVCS is filled in only when a UVCS node was paired and the status is not
            /// Added. It carries that node's revision id, size and timestamp, so a Changed file
            /// reports both the cloud and the UVCS values.
            /// </summary>
            internal static TreeResponse.TreeEntry ForNode(
                string uvcsServer,
                string uvcsRepName,
                string uvcsRepIdString,
                string uvcsPath,
                TreeNode cloudWkNode,
                TreeNode uvcsWkNode,
                WorkspaceTreeChangedNode uvcsChangedNode,
                Filter ignoredFilter,
                Dictionary<SEID, string> owners)
            {
                TreeResponse.TreeEntry result = BuildEntryNode(cloudWkNode, owners);
                result.StatusType = GetStatusTypeFromNode(
                    uvcsPath, cloudWkNode, uvcsWkNode,
                    uvcsChangedNode, ignoredFilter);

                if (uvcsWkNode == null || result.StatusType == StatusType.Added)
                    return result;

                result.ContentOnUVCS = new TreeResponse.TreeEntry.UvcsContentInfo()
                {
                    Server = uvcsServer,
                    RepositoryName = uvcsRepName,
                    RepositoryId = uvcsRepIdString,
                    RevisionId = (int)uvcsWkNode.RevInfo.Id,
                    Size = uvcsWkNode.RevInfo.Size,
                    UtcTimeStamp = uvcsWkNode.RevInfo.UtcTimeStamp
                };

                return result;
            }

            /// <summary>
            /// Children is created on first use, so leaf entries keep a null Children list in the
            /// response.
            /// </summary>
            internal static void AddChildNode(
                TreeResponse.TreeEntry tree,
                TreeResponse.TreeEntry node)
            {
                if (tree.Children == null)
                    tree.Children = new List<TreeResponse.TreeEntry>();

                tree.Children.Add(node);
            }

            /// <summary>
            /// A queued node for ForUnconnectedTree that pairs a tree node with the response entry
            /// its children are attached to.
            /// </summary>
            readonly struct PendingNode
            {
                internal readonly TreeNode Node;
                internal readonly TreeResponse.TreeEntry ResultEntry;

                internal PendingNode(TreeNode node, TreeResponse.TreeEntry resultEntry)
                {
                    Node = node;
                    ResultEntry = resultEntry;
                }
            }

            /// <summary>
            /// Copies revision data from the cloud node. The owner lookup uses the dictionary
            /// indexer, so a missing owner throws KeyNotFoundException, while a null map leaves
            /// Owner null.
            /// </summary>
            static TreeResponse.TreeEntry BuildEntryNode(
                TreeNode node,
                Dictionary<SEID, string> owners)
            {
                TreeResponse.TreeEntry result = new();
                result.Name = node.Name;
                result.Size = node.RevInfo.Size;
                result.UtcTimeStamp = node.RevInfo.UtcTimeStamp;
                result.Type = GetDataType.FromEnumRevisionType(node.RevInfo.Type);
                result.RevisionGuid = node.RevInfo.GUID;
                result.RevisionId = node.RevInfo.Id;
                result.Owner = owners?[node.RevInfo.Owner];
                result.ItemId = node.RevInfo.ItemId;
                return result;
            }

            /// <summary>
            /// A node without a UVCS match is Private or Ignored. Otherwise the Controlled bit is
            /// dropped when any other flag is set, so Controlled|Changed becomes Changed while a
            /// plain Controlled stays Controlled.
            /// </summary>
            static StatusType GetStatusTypeFromNode(
                string uvcsPath,
                TreeNode cloudWkNode,
                TreeNode uvcsWkNode,
                WorkspaceTreeChangedNode uvcsChangedNode,
                Filter ignoredFilter)
            {
                if (uvcsWkNode == null)
                    return GetStatusTypeForPrivate(uvcsPath, ignoredFilter);

                StatusType result = GetStatusTypeForControlled(
                    cloudWkNode, uvcsWkNode, uvcsChangedNode);

                if (ContainsOther(result, StatusType.Controlled))
                    result = RemoveTypes(result, StatusType.Controlled);

                return result;
            }

            /// <summary>
            /// A UVCS-relative path that matches the ignore filter is Ignored, and any other
            /// unmatched path is Private.
            /// </summary>
            static StatusType GetStatusTypeForPrivate(
                string uvcsPath,
                Filter ignoredFilter)
            {
                if (!PathMatcher.Match(ignoredFilter, uvcsPath))
                    return StatusType.Private;

                return StatusType.Ignored;
            }

            /// <summary>
            /// With no change entry, a directory is just Controlled and a file adds UnchangedFile
            /// or Changed by comparing hashes with the UVCS workspace node. With a change entry,
            /// the flags accumulate, for example Moved with a replaced revision gives
            /// Controlled|Moved|Replaced.
            /// </summary>
            static StatusType GetStatusTypeForControlled(
                TreeNode cloudWkNode,
                TreeNode uvcsWkNode,
                WorkspaceTreeChangedNode uvcsChangedNode)
            {
                StatusType result = StatusType.Controlled;

                if (uvcsChangedNode == null)
                {
                    if (cloudWkNode.IsDirectory())
                        return result;

                    result |= (cloudWkNode.RevInfo.Hash.Equals(uvcsWkNode.RevInfo.Hash)) ?
                        StatusType.UnchangedFile : StatusType.Changed;

                    return result;
                }

                // Added is returned alone and without Controlled, which also makes ForNode skip
                // ContentOnUVCS.
                if (uvcsChangedNode.Added)
                    return StatusType.Added;

                if (uvcsChangedNode.Moved)
                {
                    result |= StatusType.Moved;

                    if (uvcsChangedNode.ReplacedRevInfo != null)
                        result |= StatusType.Replaced;
                }

                // A copied node with no replaced revision is Branched, and with one it is Merged.
                if (uvcsChangedNode.Copied)
                    result |= (uvcsChangedNode.ReplacedRevInfo == null) ?
                        StatusType.Branched : StatusType.Merged;

                // For directories no hash is compared, and CheckedOut is set only when the changed
                // directory has no changed children.
                if (uvcsChangedNode.IsDirectory())
                {
                    if (uvcsChangedNode.CheckedOut && !uvcsChangedNode.HasChildren)
                        result |= StatusType.CheckedOut;

                    return result;
                }

                if (uvcsChangedNode.CheckedOut)
                    result |= StatusType.CheckedOut;

                // A cloud directory that pairs with a file change entry stops here without a hash
                // comparison.
                if (cloudWkNode.IsDirectory())
                    return result;

                // A file is compared with the changed node's revision hash, not with the workspace
                // node's hash.
                if (!cloudWkNode.RevInfo.Hash.Equals(uvcsChangedNode.RevInfo.Hash))
                    result |= StatusType.Changed;

                return result;
            }

            /// <summary>
            /// True when any bit other than matchTo is set; for example Controlled|Moved tested
            /// against Controlled gives true.
            /// </summary>
            static bool ContainsOther(StatusType types, StatusType matchTo)
            {
                return (types & ~matchTo) != 0;
            }

            static StatusType RemoveTypes(StatusType types, StatusType typesToRemove)
            {
                return types & ~typesToRemove;
            }
        }
    }
}
