/*
 * Computes the Git commit SHA for one Plastic changeset tree and records which Git objects that
 * commit uses. The constructor wires memory, disk, blob, tree and commit builders that share one
 * stream adapter and one objects folder. CalculateMappings hashes the tree, collecting object ids,
 * then builds the commit and saves the id list under the commit SHA.
 */
using System.Collections.Generic;

using LibGit2Sharp;

using Codice.CM.Common;
using Codice.Foreign;
using Codice.LogWrapper;
using Codice.Utils;


namespace Codice.GitRepo
{
    internal class GitMapper
    {
        internal GitMapper(
            string outputObjectsFolder)
        {
            GitServerStreamAdapter streamAdapter = new GitServerStreamAdapter();
            MemoryObjectBuilder memoryObjectBuilder = new MemoryObjectBuilder(streamAdapter, outputObjectsFolder);
            DiskObjectBuilder diskObjectBuilder = new DiskObjectBuilder(streamAdapter, outputObjectsFolder);

            mCommitBuilder = new CommitBuilder(memoryObjectBuilder);

            BlobBuilder blobBuilder = new BlobBuilder(
                                        memoryObjectBuilder,
                                        diskObjectBuilder);

            TreeBuilder treeBuilder = new TreeBuilder(memoryObjectBuilder);

            mTreeHasher = new TreeHasher(blobBuilder, treeBuilder, null, false);

            // Commit object lists are kept in the parent of the objects folder, for example
            // "/data/git/objects" gives "/data/git".
            mCommitsStorage = new CommitObjectsStorage(System.IO.Path.GetDirectoryName(outputObjectsFolder));
        }

        internal string CalculateMappings(GitCommit commit,
            TreeForeignNode tree)
        {
            List<ObjectId> treeObjectsList = new List<ObjectId>();

            // ProcessTree adds the ids of the objects it produces to treeObjectsList, and that
            // list is what gets saved against the commit SHA below.
            mTreeHasher.ProcessTree(tree, treeObjectsList);

            string commitSha = mCommitBuilder.Build(commit, tree.Revision).Sha;

            mCommitsStorage.SaveCommitObjects(commitSha, treeObjectsList);

            return commitSha;
        }

        CommitBuilder mCommitBuilder;
        TreeHasher mTreeHasher;

        CommitObjectsStorage mCommitsStorage;
    }
}
