/*
 * Serializable holder for a TreeNode tree together with a changeset id.
 */
using System;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class SelectorContent
    {
        public TreeNode Tree;
        public long ChangesetId;

        #region Default constructor

        public SelectorContent()
        {
        }

        #endregion
    };
}
