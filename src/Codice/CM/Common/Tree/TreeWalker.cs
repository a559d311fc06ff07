/*
 * Finds the tree node at a slash-separated path by descending child by child from the root.
 */
namespace Codice.CM.Common.Tree
{
    public class TreeWalker
    {
        public static TreeNode GetNodeForPath(
            string cmPath,
            TreeNode root)
        {
            if (root == null || cmPath == null || cmPath == string.Empty)
                return null;

            if (cmPath == "/")
                return root;

            // A leading slash makes the first item empty, hence the loop starts at 1: "/a/b"
            // splits into "", "a" and "b". Any missing child ends the walk with null.
            string[] strItems = cmPath.Split('/');

            TreeNode res = root;

            for (int i = 1; i < strItems.Length; i++)
            {
                res = res.GetChildByName(strItems[i]);

                if (res == null)
                    return null;
            }

            return res;
        }
    }
}
