/*
 * Writes a tree to the trace listeners, one line per node, indented by depth and showing the
 * node's full path. Nodes with a revision show the revision, item and changeset ids. Nodes without
 * a revision are printed as xlinks, taking the xlink from XlinkTreeNode or from a ChangedNode when
 * there is one and printing blanks otherwise.
 */
namespace PlasticPipe5.Codice.CM.Common.Tree
{
	using System;
	using System.Diagnostics;

    public class TreePrinter
    {
        public static void PrintTree(string name, TreeNode tree)
        {
            Trace.WriteLine(name);
            // The root starts at indent 2 with the path "/", and each level below it adds
            // PRINT_SEPARATION, which is 4 spaces.
            Print(tree, 2, "/");
        }

        static void Print(TreeNode tree, int level, string path)
        {
            // The join always adds a slash and doubled slashes are then collapsed; e.g. path "/"
            // and name "src" give "//src" and then "/src".
            string filePath = (path + '/' + tree.Name).Replace("//", "/");

            if (tree.RevInfo == null)
            {
                Xlink xlink = GetXlink(tree);
                Trace.WriteLine(String.Format("{0}{1} xlink: {2} cset:{3} repname: {4}",
                    "".PadLeft(level),
                    filePath,
                    xlink == null ? "" : xlink.GUID.ToString(),
                    xlink == null ? "" : xlink.ChangesetGuid.ToString(),
                    (xlink == null || xlink.RepSpec == null) ? "" : xlink.RepSpec.Name));
            }
            else
            {
                Trace.WriteLine(String.Format("{0}{1} revId: {2} itemId:{3} cset: {4}",
                    "".PadLeft(level),
                    filePath,
                    tree.RevInfo.Id,
                    tree.RevInfo.ItemId,
                    tree.RevInfo.Changeset));
            }

            // Leaves keep a null child list, so this guard is where the recursion stops.
            if (tree.Children == null)
                return;

            foreach (TreeNode child in tree.Children)
                Print(child, level + PRINT_SEPARATION, filePath);
        }

        static Xlink GetXlink(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                return XlinkTreeNode.GetXlink(node);
            }

            ChangedNode changedNode = node as ChangedNode;
            if (changedNode == null)
                return null;

            return changedNode.Xlink;
        }

        const int PRINT_SEPARATION = 4;
    }
}
