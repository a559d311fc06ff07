// Stands in for the TreeEntryInfo type of the LibGit2Sharp build the code was written against,
// which the served LibGit2Sharp package does not have: the entry a TreeIterator is on. One
// instance is refilled by every TreeIterator.Next call.
namespace LibGit2Sharp
{
    public class TreeEntryInfo
    {
        public ObjectId TargetId { get { return mEntry.Target.Id; } }

        public GitObjectType Type
        {
            get
            {
                switch (mEntry.TargetType)
                {
                    case TreeEntryTargetType.Tree:
                        return GitObjectType.Tree;
                    case TreeEntryTargetType.GitLink:
                        return GitObjectType.Commit;
                    default:
                        return GitObjectType.Blob;
                }
            }
        }

        public GitObject Target { get { return mEntry.Target; } }

        public string Name { get { return mEntry.Name; } }

        internal void Fill(TreeEntry entry)
        {
            mEntry = entry;
        }

        TreeEntry mEntry;
    }
}
