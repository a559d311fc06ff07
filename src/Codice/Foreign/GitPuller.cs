/*
 * Reads a pushed git pack through LibGit2Sharp so its contents can be imported. The constructor
 * builds a reference mapper over the pack's heads and tags. ProcessCommits, or GetRevisions, which
 * reads the pack first, records which pushed reference reached each commit. GetReferenceName
 * answers only from those records, so it must be called after them. GetForeignTree turns a
 * commit's tree into nodes: it descends into every subtree the pack holds, flags each object the
 * pack lacks, and resolves submodule links against the root .gitmodules. Dispose drops the
 * package, so it must be the last call.
 */
using System;
using System.Collections.Generic;
using System.IO;

using LibGit2Sharp;

using Codice.Foreign.Git.Submodules;

using Submodule = Codice.Foreign.Git.Submodules.Submodule;

namespace Codice.Foreign
{
    /// <summary>
    /// Reads the commits, trees, blobs and tags of a pushed git pack, so the push can be imported.
    /// Trees and blobs that the pack does not hold are already known to the server: they come back
    /// as references to their sha.
    /// </summary>
    public class GitPuller : IGitPuller, ICommitReferenceResolver, IDisposable
    {
        public GitPuller(GitPackage package)
        {
            mPackage = package;
            mReferenceMapper = new ReferenceMapper(package.Heads, package.Tags);
        }

        /// <summary>
        /// The commits of the list, parents first, each mapped to the reference it was pushed in.
        /// </summary>
        public List<GitCommit> ProcessCommits(CommitList commitList)
        {
            List<GitCommit> result = new List<GitCommit>();

            foreach (Commit commit in commitList.Commits)
            {
                // A commit the list holds no reference for is still converted; it is just not
                // recorded in the mapper.
                PktRef reference = commitList.GetReference(commit);
                if (reference != null)
                    mReferenceMapper.MapCommitToReference(commit, reference);

                result.Add(BuildGitCommit(commit));
            }

            return result;
        }

        public List<GitCommit> GetRevisions(string gitMainBranchName)
        {
            // Asks the package for the commit list of its heads and tags, passing the main branch
            // name on, then maps and converts that list.
            return ProcessCommits(mPackage.ReadPackage(
                mPackage.Heads, mPackage.Tags, gitMainBranchName));
        }

        public string GetReferenceName(string revision)
        {
            return mReferenceMapper.GetReference(revision);
        }

        public IList<ForeignReference> GetHeadsToUpdate()
        {
            List<ForeignReference> result = new List<ForeignReference>();

            foreach (PktRef head in mPackage.Heads)
            {
                result.Add(new ForeignReference(
                    ReferenceMapper.GetHeadName(head.Name), head.Id.Sha));
            }

            return result;
        }

        /// <summary>
        /// Null for a lightweight tag, whose revision is the commit itself.
        /// </summary>
        public GitTagExtendedInfo GetTagExtendedInfo(string revision)
        {
            TagAnnotation tag = mPackage.LookupTag(new ObjectId(revision));
            if (tag == null)
                return null;

            string owner = tag.Tagger != null ? tag.Tagger.Name : string.Empty;
            // Without a tagger the owner is empty and the time is the current UTC time, so two
            // calls for the same tag can return different timestamps.
            long timestamp = tag.Tagger != null ? tag.Tagger.When.UtcTicks : DateTime.UtcNow.Ticks;

            return new GitTagExtendedInfo(tag.Target.Sha, tag.Message, owner, timestamp);
        }

        /// <summary>
        /// Writes the blob content to outputFile and returns its size.
        /// </summary>
        public long GetFile(string blob, string outputFile)
        {
            Blob gitBlob = mPackage.Lookup(new ObjectId(blob), GitObjectType.Blob) as Blob;
            if (gitBlob == null)
                throw new ForeignSCMException(string.Format(
                    "The blob '{0}' is not in the pushed git package", blob));

            // FileMode.Create truncates an existing file, so the stream length after the copy is
            // exactly the blob's size.
            using (Stream content = gitBlob.GetContentStream())
            using (FileStream output = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                content.CopyTo(output);
                return output.Length;
            }
        }

        /// <summary>
        /// Null when the commit is not in the pack. A root tree that is not in the pack is a
        /// reference to the tree the server already has.
        /// </summary>
        public TreeForeignNode GetForeignTree(string rev)
        {
            Commit commit = mPackage.LookupCommit(new ObjectId(rev));
            if (commit == null)
                return null;

            ObjectId treeId = GetTreeId(commit);
            LibGit2Sharp.Tree tree = mPackage.Lookup(treeId, GitObjectType.Tree) as LibGit2Sharp.Tree;

            // The tree node then carries only the sha and the flag: no children are added.
            if (tree == null)
            {
                return new TreeForeignNode(
                    treeId.Sha, string.Empty, TreeForeignNode.Mode.Directory, true);
            }

            TreeForeignNode result = new TreeForeignNode(
                tree.Sha, string.Empty, TreeForeignNode.Mode.Directory, false);

            // Submodules are read once from the root tree and passed down through the whole
            // recursive walk.
            IList<Submodule> submodules = GetSubmodules(tree);
            FillChildren(result, tree, string.Empty, submodules);

            return result;
        }

        public void UpdateGitLfsConfigUrl(string url)
        {
            // The pushed objects carry their content in the pack; no LFS server is asked.
        }

        public void Dispose()
        {
            mPackage = null;
        }

        void FillChildren(
            TreeForeignNode node, LibGit2Sharp.Tree tree, string path, IList<Submodule> submodules)
        {
            foreach (TreeEntry entry in tree)
            {
                // Paths are relative to the root and joined with '/'. For example, entry "sub"
                // under path "lib" gives "lib/sub", which is the form GetSubmoduleUrl compares
                // against.
                string entryPath = path.Length == 0 ? entry.Name : path + "/" + entry.Name;

                // A gitlink is handled before the mode and tree cases and becomes an xlink to that
                // commit. Its URL is null when .gitmodules lists no submodule with exactly this
                // path.
                if (entry.TargetType == TreeEntryTargetType.GitLink)
                {
                    node.AddChild(new TreeForeignXlink(
                        entry.Target.Id.Sha, entry.Name, GetSubmoduleUrl(submodules, entryPath)));
                    continue;
                }

                TreeForeignNode.Mode mode = GetMode(entry.Mode);

                if (entry.TargetType == TreeEntryTargetType.Tree)
                {
                    LibGit2Sharp.Tree subtree = mPackage.Lookup(entry.Target.Id, GitObjectType.Tree) as LibGit2Sharp.Tree;
                    // A subtree the pack lacks is added with the not-in-pack flag and is not
                    // descended into, so nothing below it is listed.
                    if (subtree == null)
                    {
                        node.AddChild(new TreeForeignNode(entry.Target.Id.Sha, entry.Name, mode, true));
                        continue;
                    }

                    TreeForeignNode child = new TreeForeignNode(
                        entry.Target.Id.Sha, entry.Name, mode, false);
                    FillChildren(child, subtree, entryPath, submodules);
                    node.AddChild(child);
                    continue;
                }

                // Blob contents are not loaded here. Only whether the pack's object database holds
                // the blob decides its flag.
                bool bIsInPackage = mPackage.Database.Contains(entry.Target.Id);
                node.AddChild(new TreeForeignNode(
                    entry.Target.Id.Sha, entry.Name, mode, !bIsInPackage));
            }
        }

        IList<Submodule> GetSubmodules(LibGit2Sharp.Tree root)
        {
            // Only a .gitmodules at the root counts. If it is missing, is not a blob, or is absent
            // from the pack, the result is an empty list and every xlink URL is null.
            TreeEntry entry = root[".gitmodules"];
            if (entry == null || entry.TargetType != TreeEntryTargetType.Blob)
                return new List<Submodule>();

            Blob blob = mPackage.Lookup(entry.Target.Id, GitObjectType.Blob) as Blob;
            if (blob == null)
                return new List<Submodule>();

            using (Stream content = blob.GetContentStream())
                return SubmoduleParser.GetSubmodules(content);
        }

        static string GetSubmoduleUrl(IList<Submodule> submodules, string path)
        {
            foreach (Submodule submodule in submodules)
            {
                // The match is exact and case-sensitive, and the first submodule with that path
                // wins.
                if (submodule.Path == path)
                    return submodule.Url;
            }

            return null;
        }

        static ObjectId GetTreeId(Commit commit)
        {
            return commit.Tree.Id;
        }

        static TreeForeignNode.Mode GetMode(Mode mode)
        {
            switch (mode)
            {
                case Mode.Directory:
                    return TreeForeignNode.Mode.Directory;
                case Mode.SymbolicLink:
                    return TreeForeignNode.Mode.Symlink;
                case Mode.ExecutableFile:
                    return TreeForeignNode.Mode.ExecutableFile;
                case Mode.NonExecutableGroupWritableFile:
                    return TreeForeignNode.Mode.NonExecutableGroupWritableFile;
                case Mode.GitLink:
                    return TreeForeignNode.Mode.Link;
                // Any mode not listed above, including plain non-executable files, maps to
                // NonExecutableFile.
                default:
                    return TreeForeignNode.Mode.NonExecutableFile;
            }
        }

        static GitCommit BuildGitCommit(Commit commit)
        {
            List<ObjectId> parents = new List<ObjectId>(commit.ParentIds);

            // The author's name and time fill the main fields. The first parent becomes the
            // changeset's parent, or NO_REVISION for a root commit with no parents.
            GitCommit result = new GitCommit(
                commit.Author.Name,
                commit.Message,
                commit.Author.When.UtcDateTime,
                commit.Sha,
                parents.Count > 0 ? parents[0].Sha : ForeignRevision.NO_REVISION);

            result.SetAuthorInfo(commit.Author.Name, commit.Author.Email, commit.Author.When);
            result.SetCommitterInfo(commit.Committer.Name, commit.Committer.Email, commit.Committer.When);

            // The remaining parents become merge sources: parents [A, B, C] give parent A and
            // merges B and C.
            for (int i = 1; i < parents.Count; i++)
                result.AddMerge(parents[i].Sha);

            return result;
        }

        /// <summary>
        /// Not readonly because Dispose clears it.
        /// </summary>
        GitPackage mPackage;
        readonly ReferenceMapper mReferenceMapper;

    }
}
