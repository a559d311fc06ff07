// Stands in for the GitPackage type of the LibGit2Sharp build the code was written against, which
// the served LibGit2Sharp package does not have: the objects of a pushed pack, read through an
// object database of the served package, and the references the push updates.
using System.Collections.Generic;

namespace LibGit2Sharp
{
    public class GitPackage
    {
        public GitPackage(ObjectDatabase database)
        {
            mDatabase = database;
        }

        public ObjectDatabase Database { get { return mDatabase; } }
        public List<PktRef> Heads { get { return mHeads; } }
        public List<PktRef> Tags { get { return mTags; } }

        /// <summary>
        /// Walks the commits of the pack reachable from the pushed heads and tags, the main branch
        /// first, so a commit that several references reach is given to the main branch. Parents
        /// outside the pack are already known to the server and end the walk.
        /// </summary>
        public CommitList ReadPackage(List<PktRef> heads, List<PktRef> tags, string mainBranchName)
        {
            mHeads = heads;
            mTags = tags;

            CommitList result = new CommitList();

            List<PktRef> orderedHeads = new List<PktRef>();
            foreach (PktRef head in heads)
            {
                if (head.Name.EndsWith("/" + mainBranchName))
                    orderedHeads.Insert(0, head);
                else
                    orderedHeads.Add(head);
            }

            // A commit belongs to the first head whose first-parent chain holds it: the commits a
            // merge brings from another branch keep that branch's reference.
            mFirstParentReferences.Clear();
            foreach (PktRef head in orderedHeads)
            {
                for (Commit commit = LookupCommit(head.Id);
                    commit != null && !mFirstParentReferences.ContainsKey(commit.Sha);
                    commit = FirstParent(commit))
                {
                    mFirstParentReferences.Add(commit.Sha, head);
                }
            }

            foreach (PktRef head in orderedHeads)
                AddReachableCommits(LookupCommit(head.Id), head, result);

            foreach (PktRef tag in tags)
                AddReachableCommits(Peel(tag.Id), tag, result);

            return result;
        }

        public Commit LookupCommit(ObjectId id)
        {
            return mDatabase.Lookup(id, GitObjectType.Commit) as Commit;
        }

        public TagAnnotation LookupTag(ObjectId id)
        {
            return mDatabase.Lookup(id, GitObjectType.Tag) as TagAnnotation;
        }

        public GitObject Lookup(ObjectId id, GitObjectType type)
        {
            return mDatabase.Lookup(id, type);
        }

        Commit FirstParent(Commit commit)
        {
            foreach (ObjectId parentId in commit.ParentIds)
                return LookupCommit(parentId);

            return null;
        }

        Commit Peel(ObjectId id)
        {
            TagAnnotation tag = LookupTag(id);
            if (tag == null)
                return LookupCommit(id);

            return LookupCommit(tag.Target.Id);
        }

        /// <summary>
        /// Iterative post-order walk: a commit is added once all its parents in the pack are.
        /// </summary>
        void AddReachableCommits(Commit head, PktRef reference, CommitList result)
        {
            if (head == null || result.Contains(head.Sha))
                return;

            Stack<KeyValuePair<Commit, bool>> pending = new Stack<KeyValuePair<Commit, bool>>();
            HashSet<string> visited = new HashSet<string>();
            pending.Push(new KeyValuePair<Commit, bool>(head, false));

            while (pending.Count > 0)
            {
                KeyValuePair<Commit, bool> current = pending.Pop();

                if (current.Value)
                {
                    PktRef commitReference;
                    if (!mFirstParentReferences.TryGetValue(current.Key.Sha, out commitReference))
                        commitReference = reference;

                    if (!result.Contains(current.Key.Sha))
                        result.Add(current.Key, commitReference);
                    continue;
                }

                if (!visited.Add(current.Key.Sha) || result.Contains(current.Key.Sha))
                    continue;

                pending.Push(new KeyValuePair<Commit, bool>(current.Key, true));

                List<ObjectId> parentIds = new List<ObjectId>(current.Key.ParentIds);
                for (int i = parentIds.Count - 1; i >= 0; i--)
                {
                    Commit parent = LookupCommit(parentIds[i]);
                    if (parent == null || visited.Contains(parent.Sha) || result.Contains(parent.Sha))
                        continue;

                    pending.Push(new KeyValuePair<Commit, bool>(parent, false));
                }
            }
        }

        readonly ObjectDatabase mDatabase;
        List<PktRef> mHeads = new List<PktRef>();
        List<PktRef> mTags = new List<PktRef>();
        readonly Dictionary<string, PktRef> mFirstParentReferences = new Dictionary<string, PktRef>();
    }
}
