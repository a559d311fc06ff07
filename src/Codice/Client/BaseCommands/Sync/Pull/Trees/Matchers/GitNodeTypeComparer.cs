using Codice.CM.Common.Tree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    /// <summary>
    /// Git tells apart directories, symlinks and files, so a node only matches another of the
    /// same kind: a directory never matches a file, nor a symlink a regular file.
    /// </summary>
    internal static class GitNodeTypeComparer
    {
        internal static bool AreCompatibleNodeTypes(
            TreeNode first, TreeNode second)
        {
            if (first.IsDirectory() != second.IsDirectory())
                return false;

            if (first.IsDirectory())
                return true;

            return IsSymLink(first) == IsSymLink(second);
        }

        static bool IsSymLink(TreeNode node)
        {
            return node.RevInfo != null && node.RevInfo.Type == EnumRevisionType.enSymLink;
        }
    }
}
