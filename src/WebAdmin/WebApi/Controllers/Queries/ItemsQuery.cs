/*
 * Answers web admin item queries against the tree of one changeset. A changeset, branch or label
 * reference is first resolved to a changeset id, then the server item handler returns the tree at
 * a path, and tree nodes are turned into ItemModel objects with owner, branch, changeset comment,
 * revision and optional lock data. Get renders one node plus a page of its direct children, Search
 * walks the whole tree once per regex term and pages the matches, and Count tallies folders, files
 * and sizes breadth-first. Every handler call runs through AuthenticatedCall.RunForOrganization
 * with the caller's SEID and method call, and the only instance state is the shared SEID name
 * resolver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    /// <summary>
    /// Items query implementation on cm services.
    /// </summary>
    internal class ItemsQuery : IItemsQuery
    {
        /// <summary>
        /// Gets the item tree.
        /// </summary>
        /// <param name="organization">The organization name.</param>
        /// <param name="repoName">The repository name.</param>
        /// <param name="repId">The repository id.</param>
        /// <param name="name">The object name.</param>
        /// <param name="type">The object type.</param>
        /// <param name="path">The item path.</param>
        /// <param name="seid">The security execution identity.</param>
        /// <param name="methodCall">The method call context.</param>
        /// <param name="childrenOffset">Offset for children of path tree node.</param>
        /// <param name="childrenLimit">Limit fot children of path tree node.</param>
        /// <param name="includeLocks">If true, include lock information in results.</param>
        /// <returns>An item model with all children.</returns>
        ItemModel IItemsQuery.Get(string organization, string repoName, RepId repId, string name, string type, string path, SEID seid, PlasticMethodCall methodCall, int childrenOffset, int childrenLimit, bool includeLocks)
        {
            // A result of -1 means the reference could not be resolved, so the method returns null
            // rather than querying a tree.
            long csetId = GetChangesetId(organization, repId, name, type, seid, methodCall);
            if (csetId == -1)
            {
                return null;
            }

            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = Codice.CM.Common.CmEnvironment.MachineName;
            // A null tree means the path does not exist in that changeset, which also yields null.
            TreeNode tree = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetItemHandler()
                .GetChangesetTree(orgId, repId, csetId, path, TreeOptions.Recursive, trId, seid, clientMachine));
            if (tree == null)
            {
                return null;
            }

            // Both lookups cover only the root and its direct children, matching what
            // GetTreeItemModel renders. Distinct removes repeated branch ids before the names are
            // fetched, so ten children on one branch cost a single lookup entry.
            Dictionary<SEID, string> owners = mSeidNameResolver.ResolveSeidNames(organization, GetSeids(tree));
            Dictionary<long, string> branchNames = ObjectFinder.GetBranchNames(organization, repId, GetBranchIds(tree).Distinct(), seid, methodCall);

            // Starts empty so that, without includeLocks, every lock lookup in GetNodeItemModel
            // finds nothing and Lock stays null.
            List<LockInfo> locks = new List<LockInfo>();

            if (includeLocks)
            {
                // Lists every lock in the repository with ListLockOptions.All; GetNodeItemModel
                // later picks the one whose ItemId matches each node.
                locks = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetLockHandler()
                    .ListLocks(orgId, repId, -1, ListLockOptions.All, trId, seid, clientMachine));
            }

            // The same lock list and name dictionaries are passed down for the node and each
            // rendered child.
            return GetTreeItemModel(organization, repoName, repId, mSeidNameResolver, seid, tree, path, owners, branchNames, methodCall, childrenOffset, childrenLimit, locks);
        }

        /// <summary>
        /// Performs a search for given path items that match the provided search terms.
        /// </summary>
        /// <param name="organization">The organization name.</param>
        /// <param name="repoName">The repository name.</param>
        /// <param name="repId">The repository id.</param>
        /// <param name="name">The object name.</param>
        /// <param name="type">The object type.</param>
        /// <param name="path">The item path.</param>
        /// <param name="searchTerms">The search terms.</param>
        /// <param name="offset">The search result offset.</param>
        /// <param name="limit">The search result limit.</param>
        /// <param name="seid">The security execution identity.</param>
        /// <param name="methodCall">The method call context.</param>
        /// <param name="childrenOffset">Offset for children of path tree node.</param>
        /// <param name="childrenLimit">Limit fot children of path tree node.</param>
        /// <param name="includeLocks">If true, include lock information in results.</param>
        /// <returns>Non-null tuple if repo found. Item1 is item search result(or null if no items) and Item2 is total item count(-1 if repository not found).</returns>
        (ItemModel[] List, int Total)[] IItemsQuery.Search(string organization, string repoName, RepId repId, string name, string type, string path, string[] searchTerms, int offset, int limit, SEID seid, PlasticMethodCall methodCall, int childrenOffset, int childrenLimit, bool includeLocks)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = Codice.CM.Common.CmEnvironment.MachineName;

            // An unresolved reference returns a single (null, -1) entry, which callers can tell
            // apart from (null, 0) for a path missing from the changeset.
            long csetId = GetChangesetId(organization, repId, name, type, seid, methodCall);
            if (csetId == -1)
            {
                return new (ItemModel[], int)[] { (null, -1) };
            }

            TreeNode tree = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetItemHandler()
                    .GetChangesetTree(orgId, repId, csetId, path, TreeOptions.Recursive, trId, seid, clientMachine));

            // Locks are requested before the tree null check, so with includeLocks they are
            // fetched even when the path turns out to be absent.
            List<LockInfo> locks = new List<LockInfo>();

            if (includeLocks)
            {
                locks = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetLockHandler()
                    .ListLocks(orgId, repId, -1, ListLockOptions.All, trId, seid, clientMachine));
            }

            if (tree == null)
            {
                return new (ItemModel[], int)[] { (null, 0) };
            }

            // Holds one (items, total) pair per search term, in the same order as searchTerms.
            var res = new List<(ItemModel[] items, int count)>();
            foreach (string term in searchTerms)
            {
                var paths = new Dictionary<TreeNode, string>();
                var matches = new List<TreeNode>();
                // Matching ignores case and each match is bounded to one second; an invalid
                // pattern makes the Regex constructor throw ArgumentException, and a slow match
                // throws RegexMatchTimeoutException, both escaping this method.
                var regex = new Regex(term, RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(1));

                // A null parent path makes the root's path just its own name.
                Match(tree, regex, matches, paths, null);

                // Paging is applied to the pre-order match list while Total keeps the unpaged
                // count; for example 25 matches with offset 20 and limit 10 give 5 models and a
                // total of 25.
                IEnumerable<TreeNode> pagedMatches = matches.Skip(offset).Take(limit);
                // Owner and branch dictionaries are passed as null, so Owner and Branch stay null
                // in search results. Each match goes through GetTreeItemModel and so makes its own
                // changeset info call.
                res.Add((pagedMatches
                    .Select(node => GetTreeItemModel(organization, repoName, repId, mSeidNameResolver, seid, node, paths[node], owners: null, branchNames: null, methodCall, childrenOffset, childrenLimit, locks))
                    .ToArray(), matches.Count));
            }

            return res.ToArray();
        }

        /// <summary>
        /// Depth-first, pre-order walk, so a matching folder is listed before any matching
        /// descendants. Paths are built by joining names with "/", so root "src", child "lib" and
        /// grandchild "a.cs" give "src/lib/a.cs". Only the node name is tested, not the path. Each
        /// node is visited once per call, so paths.Add never sees a repeated key.
        /// </summary>
        private static void Match(TreeNode tree, Regex regex, List<TreeNode> matches, Dictionary<TreeNode, string> paths, string parentPath)
        {
            var path = (parentPath != null ? parentPath + "/" : string.Empty) + tree.Name;
            if (regex.IsMatch(tree.Name))
            {
                paths.Add(tree, path);
                matches.Add(tree);
            }

            if (!tree.HasChildren)
            {
                return;
            }

            foreach (TreeNode child in tree.Children)
            {
                Match(child, regex, matches, paths, path);
            }
        }

        /// <summary>
        /// Counts the number of files and folders in a given path.
        /// </summary>
        /// <param name="organization">The organization name.</param>
        /// <param name="repoName">The repository name.</param>
        /// <param name="repId">The repository id.</param>
        /// <param name="name">The object name.</param>
        /// <param name="type">The object type.</param>
        /// <param name="path">The item path.</param>
        /// <param name="recursive">True indicates that it will recursively counts child items, otherwise only direct children will be counted.</param>
        /// <param name="seid">The security execution identity.</param>
        /// <param name="methodCall">The method call context.</param>
        /// <returns>An item count model with the number of items.</returns>
        ItemCountModel IItemsQuery.Count(string organization, string repoName, RepId repId, string name, string type, string path, bool recursive, SEID seid, PlasticMethodCall methodCall)
        {
            // As in Get, an unresolved reference returns null.
            long csetId = GetChangesetId(organization, repId, name, type, seid, methodCall);
            if (csetId == -1)
            {
                return null;
            }

            // Without recursive the tree is requested with TreeOptions.None, and the loop below
            // only enqueues children when recursive is set.
            TreeNode tree = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetItemHandler()
                .GetChangesetTree(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                repId,
                csetId,
                path,
                recursive ? Codice.CM.Common.TreeOptions.Recursive : Codice.CM.Common.TreeOptions.None,
                Constants.IMPLICIT_TRANSACTION,
                seid,
                Codice.CM.Common.CmEnvironment.MachineName));
            // A missing path and a path with no children both return null rather than a zero
            // count.
            if (tree == null || !tree.HasChildren)
            {
                return null;
            }

            ItemCountModel count = new ItemCountModel();
            Queue<TreeNode> queue = new Queue<TreeNode>();
            queue.Enqueue(tree);

            // Breadth-first traversal that reuses the tree variable as the node being dequeued; in
            // recursive mode only directories that have children are enqueued.
            while (queue.TryDequeue(out tree))
            {
                foreach (TreeNode child in tree.Children)
                {
                    // Directories count as folders, nodes without RevInfo are also counted as
                    // folders, and symlinks are left out of both counts and size. For example, a
                    // folder holding files of 10 and 30 bytes, one symlink and one subfolder gives
                    // Folders 1, Files 2, TotalSize 40.
                    if (child.IsDirectory())
                    {
                        count.Folders++;

                        if (recursive && child.HasChildren)
                        {
                            queue.Enqueue(child);
                        }
                    }
                    else if (child.RevInfo == null)
                    {
                        count.Folders++;
                    }
                    else if (!child.IsSymlink())
                    {
                        count.Files++;
                        count.TotalSize += child.RevInfo.Size;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Update the comment of a revision object.
        /// </summary>
        /// <param name="organization">The organization name.</param>
        /// <param name="repId">The repository id.</param>
        /// <param name="comment">The new comment.</param>
        /// <param name="id">The revision object id to update.</param>
        /// <param name="seid">The security execution identity.</param>
        /// <param name="methodCall">The method call context.</param>
        public void UpdateObject(string organization, RepId repId, string comment, long id, SEID seid, PlasticMethodCall methodCall)
        {
            // Only the comment, id and repository id are set; the handler updates the object
            // identified by these values.
            var repObjectInfo = new RepObjectInfo()
            {
                Comment = comment,
                Id = id,
                RepId = repId
            };

            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetItemHandler()
                .UpdateObject(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    repObjectInfo,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    Codice.CM.Common.CmEnvironment.MachineName));
        }

        /// <summary>
        /// Collects the changeset ids of the node and its direct children into a set, so three
        /// children from changeset 7 add one id, fetches all their infos in a single call, then
        /// builds the node model and a page of child models that share those infos. Xlink nodes are
        /// skipped when collecting ids because GetXlinkItemModel reads its data from the linked
        /// repository.
        /// </summary>
        private static ItemModel GetTreeItemModel(
            string organization,
            string repoName,
            RepId repId,
            SeidNameResolver seidNameResolver,
            SEID seid,
            TreeNode tree,
            string path,
            Dictionary<SEID, string> owners,
            Dictionary<long, string> branchNames,
            PlasticMethodCall methodCall,
            int childrenOffset,
            int childrenLimit,
            List<LockInfo> locks)
        {
            var changesets = new HashSet<long>();

            if (tree is not XlinkTreeNode)
            {
                changesets.Add(tree.RevInfo.Changeset);
            }

            IEnumerable<TreeNode> children = [];

            if (tree.HasChildren)
            {
                // Materialized so Children is enumerated only once even though the list is walked
                // here and paged below.
                children = tree.Children.Cast<TreeNode>().ToList();
                foreach (TreeNode child in children)
                {
                    if (child is not XlinkTreeNode)
                    {
                        changesets.Add(child.RevInfo.Changeset);
                    }
                }
            }

            List<ChangesetInfo> changesetInfos = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetItemHandler()
                .GetChangesetsInfo(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                                repId,
                                changesets.ToList(),
                                Constants.IMPLICIT_TRANSACTION,
                                seid,
                                Codice.CM.Common.CmEnvironment.MachineName));

            // Item is overwritten with the full path on the next line, since GetNodeItemModel sets
            // it to the bare node name.
            ItemModel nodeItemModel = GetNodeItemModel(organization, repoName, seidNameResolver, seid, tree, owners, branchNames, methodCall, changesetInfos, locks);
            nodeItemModel.Item = path;

            if (!tree.HasChildren)
            {
                return nodeItemModel;
            }

            List<ItemModel> nodes = new List<ItemModel>();
            // Offset and limit limit only the rendered children; changeset infos were already
            // fetched for all of them.
            children = children.Skip(childrenOffset);
            children = children.Take(childrenLimit);

            foreach (TreeNode child in children)
            {
                nodes.Add(GetNodeItemModel(organization, repoName, seidNameResolver, seid, child, owners, branchNames, methodCall, changesetInfos, locks));
            }

            nodeItemModel.Children = nodes;
            return nodeItemModel;
        }

        /// <summary>
        /// Xlink nodes are delegated; every other node must carry RevInfo, since its fields are
        /// read without checks.
        /// </summary>
        private static ItemModel GetNodeItemModel(
            string organization,
            string repoName,
            SeidNameResolver seidNameResolver,
            SEID seid,
            TreeNode node,
            Dictionary<SEID, string> owners,
            Dictionary<long, string> branchNames,
            PlasticMethodCall methodCall,
            List<ChangesetInfo> changesetInfos,
            List<LockInfo> lockInfos)
        {
            if (node is XlinkTreeNode xlinkNode)
            {
                return GetXlinkItemModel(organization, seidNameResolver, seid, xlinkNode, methodCall);
            }

            // When a dictionary is null the Owner or Branch is null; when it is given, a missing
            // key throws KeyNotFoundException. The comment falls back to an empty string when no
            // changeset info matches, and Lock is the first lock with the same ItemId, converted
            // with an empty branch dictionary, or null when none exists.
            return new ItemModel()
            {
                Item = node.Name,
                Owner = owners?[node.RevInfo.Owner],
                Date = node.RevInfo.UtcTimeStamp,

                Branch = branchNames?[node.RevInfo.BranchId],
                BranchId = node.RevInfo.BranchId,
                Changeset = node.RevInfo.Changeset,
                Comment = changesetInfos.Where(info => info.ChangesetId == node.RevInfo.Changeset).Select(info => info.Comment).FirstOrDefault() ?? "",

                Size = node.RevInfo.Size,
                Revision = node.RevInfo.Id,
                RevisionGuid = node.RevInfo.GUID,
                Repository = repoName,
                ItemId = node.RevInfo.ItemId,

                Type = GetRevisionType(node),

                Lock = lockInfos
                    .Where(info => info.ItemId == node.RevInfo.ItemId)
                    .Select(info => LocksQuery.ToLockModel(info, new Dictionary<long, BranchInfo>()))
                    .FirstOrDefault(),
            };
        }

        /// <summary>
        /// Starts from placeholder "unresolved" owner and branch and BranchId -1, with XLinkPath
        /// built from the changeset GUID. Only xlinks marked RelativeServer are resolved further,
        /// by checking the target repository exists, loading its info, finding the changeset by
        /// GUID and then its branch; any failed step returns the placeholder model unchanged.
        /// </summary>
        private static ItemModel GetXlinkItemModel(
            string organization,
            SeidNameResolver seidNameResolver,
            SEID seid,
            XlinkTreeNode xlinkNode,
            PlasticMethodCall methodCall)
        {
            Xlink xlink = xlinkNode.Xlink;

            ItemModel itemModel = new ItemModel()
            {
                Item = xlinkNode.Name,
                Type = RevisionType.Xlink,
                XLinkRelative = xlinkNode.Xlink.RelativeServer,
                Repository = xlinkNode.Xlink.RepSpec.Name,

                Owner = "unresolved",
                Branch = "unresolved",
                BranchId = -1,

                XLinkPath = GetXlinkPath(xlink),
                XLinkRoot = xlink.Root,
            };

            if (!xlinkNode.Xlink.RelativeServer)
            {
                return itemModel;
            }

            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            string clientMachine = Codice.CM.Common.CmEnvironment.MachineName;

            bool repExists = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetRepositoryHandler()
                .CheckRepositoryExists(orgId, xlinkNode.Xlink.RepSpec.Name, seid, clientMachine));

            if (!repExists)
            {
                return itemModel;
            }

            // The target repository id from this call is needed for both the changeset and branch
            // lookups that follow.
            RepositoryInfo targetRepInfo = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetRepositoryHandler()
                .GetRepositoryInfo(orgId, xlinkNode.Xlink.RepSpec.Name, seid, clientMachine));

            ChangesetInfo csetInfo = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetItemHandler()
                .GetChangesetInfo(orgId, targetRepInfo.Id, xlinkNode.Xlink.ChangesetGuid, Constants.IMPLICIT_TRANSACTION, seid, clientMachine));

            if (csetInfo == null)
            {
                return itemModel;
            }

            var branchInfo = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => GetBranchHandler()
                .GetBranchInfo(orgId, targetRepInfo.Id, csetInfo.BranchId, Constants.IMPLICIT_TRANSACTION, seid, clientMachine));

            // BranchId keeps the placeholder -1 even after resolution, and a missing branch info
            // gives an empty branch name instead of "unresolved".
            itemModel.Owner = seidNameResolver.ResolveSeidName(organization, csetInfo.Owner);
            itemModel.Date = csetInfo.UtcTimeStamp;
            itemModel.Branch = branchInfo != null ? branchInfo.BranchName : string.Empty;
            itemModel.Changeset = csetInfo.ChangesetId;
            itemModel.Comment = csetInfo.Comment;
            itemModel.Repository = targetRepInfo.Name;
            itemModel.Size = 0;
            itemModel.Revision = 0;
            itemModel.RevisionGuid = Guid.Empty;
            // Rebuilt so the path shows the numeric changeset id instead of the GUID.
            itemModel.XLinkPath = GetXlinkPath(xlink, csetInfo.ChangesetId);
            return itemModel;
        }

        /// <summary>
        /// Formats a readable link description: the prefix is "wXlink" for writable links, the
        /// target is the changeset GUID or, when given, the numeric id, and the root is shown only
        /// when it is not "/". For a writable link at "/" with changeset 42 the result is "wXlink
        /// -&gt; 42@" followed by the RepSpec's string form; with root "/lib" it becomes "Xlink
        /// -&gt; /lib 42@..." for a read-only link.
        /// </summary>
        private static string GetXlinkPath(Xlink xlink, long? changesetId = null)
        {
            string type = xlink.Writable ? "wXlink" : "Xlink";

            string target = xlink.ChangesetGuid.ToString();
            if (changesetId.HasValue)
            {
                target = changesetId.ToString();
            }

            if (xlink.Root == "/")
            {
                return $"{type} -> {target}@{xlink.RepSpec}";
            }

            return $"{type} -> {xlink.Root} {target}@{xlink.RepSpec}";
        }

        /// <summary>
        /// Maps a reference to a changeset id, with -1 meaning not resolved. The type match is
        /// case-sensitive and any other type returns -1. For "changeset", a GUID name is looked up,
        /// while a numeric name is returned as is without checking it exists, so "15" gives 15; a
        /// name that is neither falls through to -1.
        /// </summary>
        private static long GetChangesetId(string organization, RepId repId, string name, string type, SEID seid, PlasticMethodCall methodCall)
        {
            switch (type)
            {
                case "changeset":
                    if (Guid.TryParse(name, out Guid csetGuid))
                    {
                        ChangesetInfo csetInfo = ObjectFinder.FindChangeset(organization, repId, csetGuid, seid, methodCall);
                        if (csetInfo == null)
                        {
                            return -1;
                        }

                        return csetInfo.ChangesetId;
                    }
                    else if (long.TryParse(name, out long csetId))
                    {
                        return csetId;
                    }

                    break;
                case "branch":
                    // Uses the changeset recorded on the branch info.
                    BranchInfo branchInfo = ObjectFinder.FindBranch(organization, repId, name, seid, methodCall);
                    if (branchInfo == null)
                    {
                        return -1;
                    }

                    return branchInfo.Changeset;
                case "label":
                    // Uses the changeset recorded on the label's marker info.
                    MarkerInfo labelInfo = ObjectFinder.FindLabel(organization, repId, name, seid, methodCall);
                    if (labelInfo == null)
                    {
                        return -1;
                    }

                    return labelInfo.Changeset;
            }

            return -1;
        }

        /// <summary>
        /// Gathers owner SEIDs from the root and its direct children only, skipping nodes without
        /// RevInfo; the list can hold the same SEID many times.
        /// </summary>
        private static List<SEID> GetSeids(TreeNode tree)
        {
            List<SEID> seids = new List<SEID>();

            if (tree.RevInfo != null)
            {
                seids.Add(tree.RevInfo.Owner);
            }

            if (!tree.HasChildren)
            {
                return seids;
            }

            foreach (TreeNode child in tree.Children)
            {
                if (child.RevInfo == null)
                {
                    continue;
                }

                seids.Add(child.RevInfo.Owner);
            }

            return seids;
        }

        /// <summary>
        /// Same one-level scan as GetSeids, for branch ids; callers apply Distinct to the result.
        /// </summary>
        private static IEnumerable<long> GetBranchIds(TreeNode tree)
        {
            List<long> branches = new List<long>();

            if (tree.RevInfo != null)
            {
                branches.Add(tree.RevInfo.BranchId);
            }

            if (!tree.HasChildren)
            {
                return branches;
            }

            foreach (TreeNode child in tree.Children)
            {
                if (child.RevInfo == null)
                {
                    continue;
                }

                branches.Add(child.RevInfo.BranchId);
            }

            return branches;
        }

        /// <summary>
        /// Any revision type other than these four throws NotSupportedException, which would abort
        /// the whole Get or Search request.
        /// </summary>
        private static RevisionType GetRevisionType(TreeNode node)
        {
            switch (node.RevInfo.Type)
            {
                case Codice.CM.Common.EnumRevisionType.enDirectory:
                    return RevisionType.Directory;
                case Codice.CM.Common.EnumRevisionType.enTextFile:
                    return RevisionType.TextFile;
                case Codice.CM.Common.EnumRevisionType.enBinaryFile:
                    return RevisionType.BinaryFile;
                case Codice.CM.Common.EnumRevisionType.enSymLink:
                    return RevisionType.SymLink;
            }

            throw new NotSupportedException($"Unsupported revision type {node.RevInfo.Type}");
        }

        /// <summary>
        /// Handlers are looked up by name on every call; the cast throws InvalidCastException if
        /// the registered service has another type.
        /// </summary>
        private static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }

        private static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService("RepositoryHandler");
        }

        private static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService("BranchHandler");
        }

        private static IServerLockHandler GetLockHandler()
        {
            return (IServerLockHandler)ServiceGarage.Get().FindExternalService("LockHandler");
        }

        /// <summary>
        /// Shared by all calls on this instance; Get resolves owner names through it in bulk, and
        /// xlink resolution resolves single changeset owners.
        /// </summary>
        private readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
