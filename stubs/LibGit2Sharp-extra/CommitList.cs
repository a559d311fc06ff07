// Stands in for the CommitList type of the LibGit2Sharp build the code was written against, which
// the served LibGit2Sharp package does not have: the commits a pushed pack brings, parents before
// children, each with the pushed reference it was reached from.
using System.Collections.Generic;

namespace LibGit2Sharp
{
    public class CommitList
    {
        public IList<Commit> Commits { get { return mCommits; } }

        public int Count { get { return mCommits.Count; } }

        public PktRef GetReference(Commit commit)
        {
            PktRef result;
            mReferences.TryGetValue(commit.Sha, out result);
            return result;
        }

        internal bool Contains(string sha)
        {
            return mReferences.ContainsKey(sha);
        }

        internal void Add(Commit commit, PktRef reference)
        {
            mCommits.Add(commit);
            mReferences.Add(commit.Sha, reference);
        }

        readonly List<Commit> mCommits = new List<Commit>();
        readonly Dictionary<string, PktRef> mReferences = new Dictionary<string, PktRef>();
    }
}
