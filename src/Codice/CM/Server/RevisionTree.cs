using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    /// <summary>
    /// The result of the RevisionTreeFinder class.
    /// </summary>
    public class RevisionTree
    {
        /// <summary>
        /// "/" for the root, otherwise the slash-separated names from the root down.
        /// </summary>
        public string Path;
        /// <summary>
        /// Shares nodes with the searched tree rather than holding a copy.
        /// </summary>
        public TreeNode Tree;
    }
}
