/*
 * Builds and edits in-memory item trees for tests: BuildTree turns a map of slash paths to
 * CreationInfo into TreeNode trees, path helpers such as AddFile, Delete and Move edit them, and
 * the Check methods compare nodes or children and fail through exceptions or CmAssert.
 * ChangedTreeTestHelper converts those trees into TreeChangedNode trees and marks nodes as checked
 * out, copied, added, moved or deleted, building linked TreeMovedNode pairs for moves. Every path
 * lookup goes through DoGetNodeForPath, which walks "/a/b" style paths down from the root.
 * Revision ids come from a static sequence shared by every tree in the process, and new checkin
 * ids from a second static counter, so the values depend on how many calls ran before.
 */
using System;
using System.IO;
using System.Collections;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Tree;
using PlasticPipe5.Codice.CM.Server;

namespace PlasticPipe5.Codice.Nunit.Common
{
    /// <summary>
    /// Static helpers only; the state is the static counters and the shared ObjectHelper, so trees
    /// built in different tests still draw ids from the same sequences.
    /// </summary>
    public class TreeTestHelper
    {
        public const long TEST_REP_ID = 1;
        /// <summary>
        /// Branch id given to the root node that BuildTree creates.
        /// </summary>
        public const long TEST_BRANCH_ID = 4;

        //since to build 2 trees from the same hashtable doesn't seem to work
        //thist function will be used to replicate a previous built tree
        public static TreeNode CloneTree(TreeNode src)
        {
            //do NOT clone strings, since they're assigned (not created)
            //on client side (xlinktonode implements this strategy because
            //of memory issues), so we can miss mistakes like comparing
            //a two xlinks at 2 different places with two ** different **
            //paths but then the paths are the same (since the same string
            //is assigned to both path properties)
            TreeNode node = new TreeNode(
                src.Name,
                RevisionInfoCloner.CloneRevision(src.RevInfo),
                src.ItemFSProtection);

            // xlink check
            if (XlinkTreeNode.IsXlinkNode(src)) {
                // An xlink source becomes an XlinkTreeNode wrapping the freshly built node and
                // carrying the xlink read from the source, so the xlink survives the copy;
                // children are added afterwards to this wrapper.
                node = new XlinkTreeNode(
                    node, XlinkTreeNode.GetXlink(src)
                    );
            }

            // Leaves stop here; otherwise each child is cloned recursively, so the copy has the
            // same shape and child order as the source.
            if (!src.HasChildren)
                return node;

            foreach (TreeNode child in src.Children)
            {
                node.AddChild(CloneTree(child));
            }
            return node;
        }

        /// <summary>
        /// Builds a tree whose keys are full paths such as "/src" or "/src/a.cs" and whose values
        /// are CreationInfo; a null map yields just the root directory.
        /// </summary>
        public static TreeNode BuildTree(Hashtable items)
        {
            TreeNode root = CreateTreeNode(string.Empty,
                new CreationInfo(false,TEST_BRANCH_ID));

            if (items == null)
                return root;

            // Sorting puts every path after its parent, since "/src" is a prefix of "/src/a.cs"
            // and so sorts first; without it a child could be reached before its directory exists.
            ArrayList keys = new ArrayList(items.Keys);
            keys.Sort();

            foreach (string key in keys)
            {
                // "/" names the root, which already exists.
                if (key == "/")
                    continue;

                // For "/src/a.cs" the split gives "", "src", "a.cs": the loop walks the middle
                // parts from the root (here "src"), and the last part becomes the new node's name;
                // a key whose parent is not in the map throws.
                string[] parts = key.Split('/');

                TreeNode parent = root;
                for (int i = 1; i < parts.Length - 1; i++)
                {
                    parent = parent.GetChildByName(parts[i]);
                    if (parent == null)
                        throw new Exception("The tree is badly defined");
                }

                // The value is read with an as cast, so a value that is not a CreationInfo gives
                // null here.
                TreeNode node = CreateTreeNode(parts[parts.Length - 1],
                    items[key] as CreationInfo);
                parent.AddChild(node);
            }

            return root;
        }

        /// <summary>
        /// Uses a fresh RevisionInfo from the shared ObjectHelper.
        /// </summary>
        public static TreeNode CreateTreeNode(string name, CreationInfo info) {
            return CreateTreeNode(
                mObjectHelper.CreateRevisionInfo() as RevisionInfo,
                name,
                info);
        }

        public static TreeNode CreateTreeNode(RevisionInfo revInfo,
            string name, CreationInfo info)
        {
            //server's CreateTreeNode
            TreeNode node = new TreeNode(name, revInfo, info.ItemFSProtection);
            // The revision takes the branch from CreationInfo and then, through ChangeRevId, the
            // next value of the shared revision sequence as its id.
            node.RevInfo.BranchId = info.BranchId;
            node.RevInfo.Id = -1;
            ChangeRevId(node);

            // Only directories get their type set here; a file keeps the type the RevisionInfo
            // already had.
            if (!info.IsFile)
                node.RevInfo.Type = EnumRevisionType.enDirectory;

            return node;
        }

        /// <summary>
        /// Writes csId into the revision of this node and, recursively, of every node below it.
        /// </summary>
        public static void SetChangeset(TreeNode tree, long csId)
        {
            // tree null|empty can be ignored
            tree.RevInfo.Changeset = csId;

            if (tree.Children == null)
                return;

            foreach (TreeNode child in tree.Children)
                SetChangeset(child, csId);
        }

        /// <summary>
        /// Separate from mRevIdSeq; the first call returns 101 and each later call one more.
        /// </summary>
        static int newId = 100;
        public static int GetNextId()
        {
            return ++newId;
        }

        /// <summary>
        /// Removes the node without touching any revision ids, unlike Delete, which gives the root
        /// and each directory down to the parent a new id.
        /// </summary>
        public static void CutNode(string path, TreeNode root)
        {
            TreeNode parent = GetNodeForPath(GetParentPath(path), root);
            RemoveChild(GetItemName(path), parent);
        }

        public static void AddDirectory(string path, TreeNode root)
        {
            // -1 is passed as the item file-system protection when none is given.
            AddDirectory(path, -1, root);
        }

        public static void AddDirectory(string path, int itemFSProtection, TreeNode root)
        {
            Add(path, false, itemFSProtection, root);
        }

        public static void AddFile(string path, TreeNode root)
        {
            AddFile(path, -1, root);
        }

        public static void AddFile(string path, int itemFSProtection, TreeNode root)
        {
            Add(path, true, itemFSProtection, root);
        }

        /// <summary>
        /// The parent is looked up with bChangeParentRevId set, so the root and every directory on
        /// the way to the parent get new revision ids before the new node is attached; for
        /// "/src/a.cs" that bumps the root and "/src".
        /// </summary>
        static private void Add(string path, bool bIsFile, int itemFSProtection, TreeNode root)
        {
            string parentPath = GetParentPath(path);
            string directoryName = GetItemName(path);

            TreeNode parentNode = DoGetNodeForPath(parentPath, root, false, true);
            parentNode.AddChild(CreateTreeNode(directoryName, new CreationInfo(bIsFile, itemFSProtection)));
        }

        public static void Delete(string path, TreeNode root)
        {
            string parentPath = GetParentPath(path);
            string itemName = GetItemName(path);

            TreeNode parentNode = DoGetNodeForPath(parentPath, root, false, true);
            RemoveChild(itemName, parentNode);
        }

        /// <summary>
        /// Finds the child whose ItemId equals the xlink GUID and removes it; the scan stops at the
        /// first match.
        /// </summary>
        public static void DeleteXLink(Xlink xlink, TreeNode xLinkParentNode) {

            TreeNode xLinkNodeToRemove = null;
            foreach(TreeNode child in xLinkParentNode.Children) {

                if (child == null) {
                    throw new Exception("The tree is badly defined");
                }
                if (child.ItemId.Equals(xlink.GUID)) {
                    xLinkNodeToRemove = child;
                    break;
                }
            }
            xLinkParentNode.RemoveChild(xLinkNodeToRemove);
        }

        /// Funciones de utilidad
        public static void Move(string srcpath, string dstpath, TreeNode root)
        {
            // Moves and renames in one step: "/a/x" to "/b/y" takes x out of "/a", names it y and
            // adds it to "/b"; both parent paths get new revision ids, so shared ancestors such as
            // the root are bumped twice.
            string parentPath = GetParentPath(srcpath);
            string itemName = GetItemName(srcpath);

            string dstParent = GetParentPath(dstpath);
            string dstName = GetItemName(dstpath);

            TreeNode parentNode = DoGetNodeForPath(parentPath, root, false, true);
            TreeNode dstParentNode = DoGetNodeForPath(dstParent, root, false, true);

            // The moving node must be found before RemoveChild detaches it, as its path no longer
            // resolves afterwards.
            TreeNode moving = DoGetNodeForPath(srcpath, root, false, false);

            RemoveChild(itemName, parentNode);

            moving.Name = dstName;
            dstParentNode.AddChild(moving);
        }

        public static void ChangeRevId(TreeNode node)
        {
            // Pre-increment, so the first id handed out in a process is 1.
            node.RevInfo.Id = ++mRevIdSeq;
        }

        public static void ChangeRevId(string path, TreeNode root, long csId)
        {
            // Only the node at path gets a new id, not its ancestors; its hash gets "M" and the
            // new id appended, so hash "h" with new id 7 becomes "hM7", and its changeset becomes
            // csId.
            TreeNode node = GetNodeForPath(path, root);
            ChangeRevId(node);
            //change hash too!
            node.RevInfo.Hash += "M"+node.RevInfo.Id;
            node.RevInfo.Changeset = node.RevInfo.Changeset = csId;
        }

        public static void ChangeRevId(string path, TreeNode root)
        {
            // -1 is used as the changeset when none is given.
            ChangeRevId(path, root, -1);
        }

        public static TreeNode GetRawNodeForPath(string path, TreeNode root)
        {
            // Raw lookup matches children by Name through this class's own scan instead of
            // TreeNode.GetChildByName.
            return DoGetNodeForPath(path, root, true, false);
        }

        public static TreeNode GetNodeForPath(string path, TreeNode root)
        {
            return DoGetNodeForPath(path, root, false, false);
        }

        protected static TreeNode DoGetNodeForPath(string path, TreeNode root, bool bRaw, bool bChangeParentRevId)
        {
            // The root's revision id changes even when path is "/", because the bump happens
            // before the root check.
            if (bChangeParentRevId)
                ChangeRevId(root);

            if (path == "/")
            {
                return root;
            }

            // "/a/b" splits into "", "a", "b" and the walk starts at index 1, skipping the empty
            // part before the leading slash.
            string[] parts = path.Split('/');

            TreeNode node = root;
            for (int i = 1; i < parts.Length; i++)
            {
                if (bRaw)
                    node = GetChildByName(parts[i], node);
                else
                    node = node.GetChildByName(parts[i]);

                // A missing segment throws rather than returning null, so callers never get null
                // from here.
                if (node == null)
                    throw new Exception("The tree is badly defined");

                // Each node on the path, including the last one, gets a new id when requested.
                if (bChangeParentRevId)
                    ChangeRevId(node);
            }

            return node;
        }

        /// <summary>
        /// Linear scan returning the first child whose Name equals name, or null for a node without
        /// children.
        /// </summary>
        public static TreeNode GetChildByName(string name, TreeNode node)
        {
            if (!node.HasChildren)
                return null;

            foreach (TreeNode child in node.Children)
            {
                if (name == child.Name)
                    return child;
            }

            return null;
        }

        /// <summary>
        /// ChildrenCount must match exactly.
        /// </summary>
        public static void CheckNodeChildren(int expected, TreeNode node)
        {
            if (expected != node.ChildrenCount)
                throw new Exception("The node hasn't the expected number of children");
        }

        public static void CheckChildrenNames(string[] names, TreeNode node)
        {
            CheckChildrenNames(node, names);
        }

        public static void CheckChildrenNames(string parentPath, TreeNode tree, params string[] names)
        {
            TreeNode parent = GetNodeForPath(parentPath, tree);
            CmAssert.AssertNull(parent);
            CheckChildrenNames(parent, names);
        }

        /// <summary>
        /// First checks the count, then that each expected name matches some child; an empty list
        /// only checks that the node has no children.
        /// </summary>
        public static void CheckChildrenNames(TreeNode node, params string[] names)
        {
            CheckNodeChildren(names.Length, node);

            if (names.Length == 0) return;
            
            foreach (string name in names)
            {
                bool bFound = false;
                foreach (TreeNode child in node.Children)
                {
                    if (child.Name != name)
                        continue;

                    bFound = true;
                    break;
                }

                CmAssert.AssertTrue(bFound);
            }
        }

        /// <summary>
        /// Resolves each path in its own tree and compares the two revisions with the shared
        /// ObjectHelper.
        /// </summary>
        public static void CheckAreSameRevision(
            string path1,
            TreeNode tree1,
            string path2,
            TreeNode tree2)
        {
            TreeNode node1 = TreeTestHelper.GetNodeForPath(path1, tree1);
            TreeNode node2 = TreeTestHelper.GetNodeForPath(path2, tree2);

            CmAssert.AssertNull(node1);
            CmAssert.AssertNull(node2);

            CmAssert.AssertTrue(mObjectHelper.CompareRevisionInfo(
                    node1.RevInfo,
                    node2.RevInfo)
                );
        }

        /// <summary>
        /// Compares only the ItemFSProtection values of the two nodes.
        /// </summary>
        public static void CheckAreSameItemFSProtection(
            string path1,
            TreeNode tree1,
            string path2,
            TreeNode tree2)
        {
            TreeNode node1 = TreeTestHelper.GetNodeForPath(path1, tree1);
            TreeNode node2 = TreeTestHelper.GetNodeForPath(path2, tree2);

            CmAssert.AssertNull(node1);
            CmAssert.AssertNull(node2);

            CmAssert.AssertTrue(node1.ItemFSProtection == node2.ItemFSProtection);
        }

        /// <summary>
        /// Two nodes count as the same item when their ItemId values are equal, whatever their
        /// revisions.
        /// </summary>
        public static void CheckAreSameItem(
            string path1,
            TreeNode tree1,
            string path2,
            TreeNode tree2
            )
        {
            TreeNode node1 = TreeTestHelper.GetNodeForPath(path1, tree1);
            TreeNode node2 = TreeTestHelper.GetNodeForPath(path2, tree2);

            CmAssert.AssertNull(node1);
            CmAssert.AssertNull(node2);

            CmAssert.AssertTrue(node1.ItemId.Equals (node2.ItemId));
        }

        /// <summary>
        /// Copies both the revision Id and the ItemId from the source node into the destination
        /// node; AssignItemId below copies only the ItemId.
        /// </summary>
        public static void AssignRevInfoData(string dstpath,
            TreeNode dst, string srcpath, TreeNode src)
        {
            TreeNode node1 = TreeTestHelper.GetNodeForPath(dstpath, dst);
            TreeNode node2 = TreeTestHelper.GetNodeForPath(srcpath, src);

            node1.RevInfo.Id = node2.RevInfo.Id;
            node1.RevInfo.ItemId = node2.RevInfo.ItemId;
        }

        public static void AssignRevInfoData(string path, TreeNode dst, TreeNode src)
        {
            AssignRevInfoData(path, dst, path, src);
        }

        public static void AssignItemId(string dstpath,
            TreeNode dst, string srcpath, TreeNode src)
        {
            TreeNode node1 = TreeTestHelper.GetNodeForPath(dstpath, dst);
            TreeNode node2 = TreeTestHelper.GetNodeForPath(srcpath, src);

            node1.RevInfo.ItemId = node2.RevInfo.ItemId;
        }

        public static void AssignItemId(string path, TreeNode dst, TreeNode src)
        {
            AssignItemId(path, dst, path, src);
        }

        /// <summary>
        /// "/a/b" gives "/a"; "/a" gives "/" since the slash is at index 0; a path with no slash
        /// also gives "/".
        /// </summary>
        public static string GetParentPath(string path)
        {
            int index = path.LastIndexOf("/");
            if (index <= 0)
                return "/";
            return path.Substring(0, index);
        }

        /// <summary>
        /// "/a/b" gives "b"; "/" gives the empty string; a path with no slash comes back whole.
        /// </summary>
        protected static string GetItemName(string path)
        {
            if (path == "/")
                return string.Empty;

            int index = path.LastIndexOf("/");
            return path.Substring(index + 1);
        }

        /// <summary>
        /// Throws when no child has that name, so a wrong path fails at once.
        /// </summary>
        protected static void RemoveChild(string name, TreeNode node)
        {
            TreeNode child = GetChildByName(name, node);
            if (child == null)
            {
                throw new Exception("The tree is badly defined");
            }

            node.RemoveChild(child);
        }

        private static RepositorySpec mRepSpec = new RepositorySpec();
        /// <summary>
        /// Shared source of new RevisionInfo objects and comparer of revisions for both helper
        /// classes.
        /// </summary>
        protected static ObjectHelper mObjectHelper = new ObjectHelper(
            false, false
            );

        /// <summary>
        /// Shared by every tree; starts at 0 and only grows.
        /// </summary>
        private static long mRevIdSeq = 0;
    }

    /// <summary>
    /// Works on TreeChangedNode trees, where each node carries a status, a checkout flag and
    /// CheckinData.
    /// </summary>
    public class ChangedTreeTestHelper: TreeTestHelper
    {
        /// <summary>
        /// Copies each node with CloneTreeChangedNode and recurses, keeping status and checkout
        /// state.
        /// </summary>
        public static TreeChangedNode CloneChangedTree(TreeChangedNode tree)
        {
            TreeChangedNode node = CloneTreeChangedNode(tree);
            if (!tree.HasChildren)
                return node;

            foreach(TreeChangedNode child in tree.Children)
            {
                node.AddChild(CloneChangedTree(child));
            }
            return node;
        }

        public static TreeChangedNode BuildChangedTree(Hashtable items)
        {
            // Builds a plain tree first and then converts every node to Normal status.
            TreeNode tree = TreeTestHelper.BuildTree(items);
            return GetChangedTree(tree);
        }

        /// <summary>
        /// Recursive conversion: each node becomes a TreeChangedNode with a cloned revision, Normal
        /// status and fresh CheckinData whose hash and size start equal to the revision's.
        /// </summary>
        public static TreeChangedNode GetChangedTree(TreeNode tree)
        {
            TreeChangedNode node = CreateTreeChangedNode(tree);
            if (!tree.HasChildren)
                return node;

            foreach (TreeNode child in tree.Children)
            {
                node.AddChild(GetChangedTree(child));
            }
            return node;
        }

        public static void Checkout(string[] paths, TreeChangedNode root, bool bChangeHash)
        {
            foreach (string path in paths)
            {
                Checkout(path, root, bChangeHash);
            }
        }

        /// <summary>
        /// Marks the node checked out; with bChangeHash the checkin hash gets a tick-count prefix
        /// so it differs from the revision hash.
        /// </summary>
        public static long Checkout(string path, TreeChangedNode root, bool bChangeHash)
        {
            TreeChangedNode node = GetNodeForPath(path, root);
            node.CheckedOut = true;
            if (bChangeHash)
            {
                node.CheckinData.Hash =
                    Environment.TickCount + "Modified-hash==";
            }

            // Files get the next id from GetNextId, which is both stored as the checkin NewId and
            // returned; directories keep their NewId and the method returns -1.
            if (node.RevInfo.Type != EnumRevisionType.enDirectory)
            {
                node.CheckinData.NewId = TreeTestHelper.GetNextId();
                return node.CheckinData.NewId;
            }

            return -1;
        }

        /// <summary>
        /// Marks an existing node Copied and replaces its revision with the result of
        /// RevisionInfoCloner.CloneRevision before setting a new Id from GetNextId and a tick-count
        /// hash.
        /// </summary>
        public static long Copy(string path, TreeChangedNode root)
        {
            TreeChangedNode node = GetNodeForPath(path, root);
            node.Status = TreeNodeStatus.Copied;
            node.RevInfo = RevisionInfoCloner.CloneRevision(node.RevInfo);
            node.RevInfo.Id = TreeTestHelper.GetNextId();
            node.RevInfo.Hash = Environment.TickCount
                + "Copied-hash==";

            return node.RevInfo.Id;
        }

        /// <summary>
        /// Creates a new Copied node under parentPath; the returned id is whatever id the fresh
        /// RevisionInfo from ObjectHelper holds, as none is assigned here.
        /// </summary>
        public static long Copy(string parentPath, string newItem, bool bIsFile, TreeChangedNode root)
        {
            TreeChangedNode parent = GetNodeForPath(parentPath, root);

            RevisionInfo revInfo = TreeTestHelper.mObjectHelper.CreateRevisionInfo()
                as RevisionInfo;

            TreeNode node = CreateTreeChangedNode(revInfo, newItem,
                new CreationInfo(bIsFile),
                TreeNodeStatus.Copied
                );

            (node as TreeChangedNode).Status = TreeNodeStatus.Copied;
            node.RevInfo.Type = bIsFile ? EnumRevisionType.enFile :
                EnumRevisionType.enDirectory;
            parent.AddChild(node);

            return node.RevInfo.Id;
        }

        public static void Copy(string parentPath, TreeNode copied, TreeChangedNode root)
        {
            TreeChangedNode parent = GetNodeForPath(parentPath, root);

            // The whole subtree is converted with every node marked Copied before it is attached.
            copied = BuildChangedTree(copied, TreeNodeStatus.Copied);

            parent.AddChild(copied);
        }

        public static void Add(ItemToAdd[] items, TreeChangedNode root)
        {
            foreach (ItemToAdd item in items)
            {
                Add(item, root);
            }
        }

        /// <summary>
        /// The parent is marked checked out, and the new node is both Added and checked out.
        /// </summary>
        public static void Add(ItemToAdd item, TreeChangedNode root)
        {
            TreeChangedNode parent = GetNodeForPath(TreeTestHelper.GetParentPath(item.Path), root);
            parent.CheckedOut = true;

            RevisionInfo revInfo = TreeTestHelper.mObjectHelper.CreateRevisionInfo()
                as RevisionInfo;

            revInfo.Type = item.IsFile ? EnumRevisionType.enFile : EnumRevisionType.enDirectory;
            // ItemId and Id are negated, so a fresh revision with id 5 ends with -5.
            revInfo.ItemId = - revInfo.ItemId;
            revInfo.Id = - revInfo.Id;

            TreeNode node = CreateTreeChangedNode(revInfo,
                TreeTestHelper.GetItemName(item.Path),
                new CreationInfo (item.IsFile),
                TreeNodeStatus.Added);
            (node as TreeChangedNode).CheckedOut = true;
            parent.AddChild(node);
        }

        /// <summary>
        /// dstpath is the destination directory, not the new full path; the item keeps its name.
        /// </summary>
        public static void Move(string srcpath, string dstpath, TreeChangedNode root)
        {
            DoMove(srcpath, dstpath, null, root);
        }

        /// <summary>
        /// Moves into the same parent under newname, which leaves a MovedSrc node with the old name
        /// and a MovedDst node with the new one side by side.
        /// </summary>
        public static void Rename(string srcpath, string newname, TreeChangedNode root)
        {
            DoMove(srcpath, TreeTestHelper.GetParentPath(srcpath), newname, root);
        }

        public static void Delete(string path, TreeChangedNode root)
        {
            Delete(path, root, true);
        }

        /// <summary>
        /// The node stays in the tree with Deleted status; its children are dropped unless
        /// bClearChildren is false.
        /// </summary>
        public static void Delete(string path, TreeChangedNode root, bool bClearChildren)
        {
            TreeChangedNode node = GetNodeForPath(path, root);
            node.Status = TreeNodeStatus.Deleted;
            if (!bClearChildren)
                return;

            node.ClearChildren();
        }

        /// <summary>
        /// Uses the non-raw lookup without touching revision ids; the as cast gives null when the
        /// found node is not a TreeChangedNode.
        /// </summary>
        public static TreeChangedNode GetNodeForPath(string path, TreeChangedNode root)
        {
            return TreeTestHelper.
                DoGetNodeForPath(path, root, false, false) as TreeChangedNode;
        }

        public static void SetAsCopied(string path, TreeChangedNode root)
        {
            TreeChangedNode changedNode = GetNodeForPath(path, root);
            changedNode.Status = TreeNodeStatus.Copied;
        }

        /// <summary>
        /// Looks up the parent with the raw lookup and checks that it has a child with that name
        /// and status.
        /// </summary>
        public static void CheckRawChild(
            string parentPath,
            TreeNode tree,
            string name,
            TreeNodeStatus status
            )
        {
            TreeNode parent = TreeTestHelper.GetRawNodeForPath(parentPath, tree);
            CheckRawChild(parent, name, status);
        }

        public static void CheckRawChild(
            TreeNode parent,
            string name,
            TreeNodeStatus status
            )
        {
            ChangedNode child = GetRawChildNode(parent, name, status);
            CmAssert.AssertNull(child, string.Format(
                "The node {0} hasn't the children {1} ({2})",
                parent.Name,
                name,
                status
                ));
        }

        /// <summary>
        /// Children with the right name but another status, or that are not ChangedNode, are
        /// skipped, so the check can pick one of several same-named children, such as a MovedSrc
        /// node beside a new item.
        /// </summary>
        private static ChangedNode GetRawChildNode (TreeNode node,
            string name, TreeNodeStatus status)
        {
            CmAssert.AssertNull(node);
            CmAssert.AssertNull(node.Children);

            foreach (TreeNode child in node.Children)
            {
                if (child.Name != name)
                    continue;

                ChangedNode changedChild = child as ChangedNode;
                if (changedChild == null)
                    continue;

                if (changedChild.Status != status)
                    continue;

                return changedChild;
            }

            return null;
        }

        /// <summary>
        /// Every node in the copy gets newStatus, a cloned revision and empty CheckinData.
        /// </summary>
        private static TreeChangedNode BuildChangedTree(TreeNode src, TreeNodeStatus newStatus)
        {
            TreeChangedNode node = new TreeChangedNode (src.Name,
                RevisionInfoCloner.CloneRevision(src.RevInfo),
                newStatus);

            // xlink check
            if (XlinkTreeNode.IsXlinkNode(src)) {
                node.Xlink = ((XlinkTreeNode)src).Xlink;
            }

            // A TreeChangedNode source supplies its own Xlink, which replaces any value set just
            // above.
            if (src is TreeChangedNode) {
                node.Xlink = ((TreeChangedNode)src).Xlink;
            }

            node.CheckinData = new CheckinItemData();

            if (src.Children == null ||
                src.ChildrenCount == 0)
                return node;

            foreach (TreeNode child in src.Children)
            {
                node.AddChild(BuildChangedTree(child, newStatus));
            }
            return node;
        }

        /// <summary>
        /// Replaces the source node with a pair of TreeMovedNode objects built from its revision: a
        /// MovedSrc one left at the old place and a MovedDst one added under dstParent.
        /// </summary>
        private static void DoMove (string srcpath, string dstpath,
            string newName, TreeChangedNode root)
        {
            TreeChangedNode srcChild = GetNodeForPath(srcpath, root);
            TreeChangedNode srcParent = GetNodeForPath(TreeTestHelper.GetParentPath(srcpath), root);
            TreeChangedNode dstParent = GetNodeForPath(dstpath, root);

            TreeMovedNode srcMov = new TreeMovedNode (
                srcChild.Name,
                srcChild.RevInfo,
                TreeNodeStatus.MovedSrc
                );

            TreeMovedNode dstMov = new TreeMovedNode (
                srcChild.Name,
                srcChild.RevInfo,
                TreeNodeStatus.MovedDst
                );
            // The destination end takes over the checkout flag and the CheckinData of the original
            // node.
            dstMov.CheckedOut = srcChild.CheckedOut;
            dstMov.CheckinData = srcChild.CheckinData;

            //after cloning to simulate the server TreeNode serialization,
            //we must add the original srcChildren TreeNode children
            TreeNodeServer.SetChildren(dstMov, srcChild, false);

            if (newName != null)
                dstMov.Name = newName;

            // The original is removed by name before the MovedSrc node with that same name is
            // added to the same parent, so the lookup can only find the original.
            TreeTestHelper.RemoveChild(srcChild.Name, srcParent);
            dstParent.AddChild(dstMov);

            TreeMovedNode srcRef = srcMov;
            // When GetNodeToProcess on the source returns a different node, that node is cast to
            // TreeMovedNode and used as the source end, and no new MovedSrc node is added.
            if (srcChild != srcChild.GetNodeToProcess()) {
                srcRef = srcChild.GetNodeToProcess() as TreeMovedNode;
            } else {
                srcParent.AddChild (srcMov);
            }

            // The two ends point at each other, so either side of the move can reach the other.
            srcRef.SetMoveReference(dstMov);
            dstMov.SetMoveReference(srcRef);
        }

        /// <summary>
        /// CheckinData starts with NewId -1 and, when both revisions exist, the revision's hash and
        /// size; the protection comes from the plain node.
        /// </summary>
        private static TreeChangedNode CreateTreeChangedNode(TreeNode node)
        {
            TreeChangedNode chNode = new TreeChangedNode(node.Name,
                RevisionInfoCloner.CloneRevision(node.RevInfo),
                TreeNodeStatus.Normal);

            // xlink check
            if (XlinkTreeNode.IsXlinkNode(node)) {
                chNode.Xlink = XlinkTreeNode.GetXlink(node);
            }
            if (node is TreeChangedNode) {
                chNode.Xlink = ((TreeChangedNode)node).Xlink;
            }

            chNode.CheckinData = new CheckinItemData();
            chNode.CheckinData.NewId = -1;

            if (node.RevInfo != null &&
                chNode.RevInfo != null)
            {
                chNode.CheckinData.Hash = chNode.RevInfo.Hash;
                chNode.CheckinData.Size = chNode.RevInfo.Size;
            }

            chNode.CheckinData.ItemFSProtection = node.ItemFSProtection;

            return chNode;
        }

        /// <summary>
        /// Keeps status, checkout flag and xlink; CheckinData is assigned straight from the source
        /// node rather than rebuilt.
        /// </summary>
        private static TreeChangedNode CloneTreeChangedNode(TreeChangedNode node)
        {
            TreeChangedNode chNode = new TreeChangedNode(node.Name,
                RevisionInfoCloner.CloneRevision(node.RevInfo),
                node.Status);

            chNode.CheckinData = node.CheckinData;
            chNode.ItemFSProtection = node.ItemFSProtection;
            chNode.CheckedOut = node.CheckedOut;
            chNode.Xlink = node.Xlink;

            return chNode;
        }

        /// <summary>
        /// Fresh CheckinData: NewId -1, a fixed hash text, a size from the tick count modulo 100
        /// (between -99 and 99, since TickCount can be negative) and the type derived from IsFile.
        /// </summary>
        private static TreeChangedNode CreateTreeChangedNode(RevisionInfo revInfo,
            string name, CreationInfo info, TreeNodeStatus status)
        {
            EnumRevisionType type = info.IsFile ? EnumRevisionType.enFile
                                        : EnumRevisionType.enDirectory;

            //server's CreateChangeTreeNode
            TreeChangedNode node = new TreeChangedNode(name, revInfo, status);

            node.CheckinData = new CheckinItemData();
            node.CheckinData.NewId = -1;
            node.CheckinData.Hash = "Added new item ==";
            node.CheckinData.Size = Environment.TickCount % 100;
            node.CheckinData.ItemFSProtection = info.ItemFSProtection;
            node.CheckinData.Type = type;

            return node;
        }
    }
}
