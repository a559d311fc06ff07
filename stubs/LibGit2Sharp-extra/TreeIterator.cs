// Stands in for the TreeIterator type of the LibGit2Sharp build the code was written against,
// which the served LibGit2Sharp package does not have: walks the direct entries of a tree,
// handing on to the served package's tree enumeration.
using System.Collections.Generic;

namespace LibGit2Sharp
{
    public class TreeIterator
    {
        internal TreeIterator(Tree tree)
        {
            mEntries = tree.GetEnumerator();
        }

        /// <summary>
        /// Fills info with the next entry; false once every entry was walked.
        /// </summary>
        public bool Next(TreeEntryInfo info)
        {
            if (!mEntries.MoveNext())
                return false;

            info.Fill(mEntries.Current);
            return true;
        }

        readonly IEnumerator<TreeEntry> mEntries;
    }
}
