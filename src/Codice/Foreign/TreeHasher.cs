/*
 * Walks a TreeForeignNode tree depth-first and turns it into Git objects. Each blob is built from
 * its disk file, and each directory is built after all its children so their revisions are known.
 * Every new id is written back into its node and appended to a list, while reference and link
 * nodes are left as they are. With a PackBuilder, each new id is also inserted there, and with LFS
 * handling on, matching files become pointer blobs queued for GetAndCleanPendingLfsBlobsToUpload.
 */
using System;
using System.IO;
using System.Collections.Generic;

using LibGit2Sharp;
using Codice.LogWrapper;
using Codice.Foreign.Git.Lfs;

namespace Codice.Foreign
{
    public class TreeHasher
    {
        public TreeHasher(BlobBuilder blobBuilder, TreeBuilder treeBuilder, PackBuilder packBuilder, bool bHandleGitHubLfs)
        {
            mPackBuilder = packBuilder;
            mBlobBuilder = blobBuilder;
            mTreeBuilder = treeBuilder;
            mbHandleGitHubLfs = bHandleGitHubLfs;
        }

        internal List<BlobRequest> GetAndCleanPendingLfsBlobsToUpload()
        {
            // With nothing pending it returns the internal, empty list itself. Otherwise it
            // returns a copy and clears the pending list.
            if (mLfsBlobRequests.Count == 0)
                return mLfsBlobRequests;

            List<BlobRequest> result = new List<BlobRequest>(mLfsBlobRequests);
            mLfsBlobRequests.Clear();

            return result;
        }

        internal void ProcessTree(TreeForeignNode tree)
        {
            // This overload discards the collected ids.
            ProcessTree(tree, new List<ObjectId>());
        }

        public void ProcessTree(TreeForeignNode tree, List<ObjectId> newShas)
        {
            // The root is checked as well, so a reference root without a revision throws before
            // anything is built.
            CheckValidNode(tree);

            // A reference root already has its revision, so nothing is built or collected for it.
            if (tree.IsReference)
                return;

            ProcessChildren(tree, newShas);

            // Built after ProcessChildren so every entry has its final revision. This tree's id is
            // therefore appended after all of its descendants' ids.
            ObjectId sha = mTreeBuilder.Build(tree);
            newShas.Add(sha);

            if (mPackBuilder != null)
            {
                mLog.DebugFormat("{0} - tree", sha.Sha);
                mPackBuilder.Insert(sha, null);
            }

            // Writing the id back lets the parent's tree entry use it when the parent is built.
            tree.UpdateRevision(sha.Sha);
        }

        void ProcessChildren(TreeForeignNode tree, List<ObjectId> newShas)
        {
            if (tree.ChildrenCount == 0)
                return;

            foreach (TreeForeignNode node in tree.Children)
            {
                CheckValidNode(node);

                // Links keep their given revision, and references were just checked to have one.
                if (node.IsReference || node.IsLink)
                    continue;

                if (node.IsDirectory)
                {
                    ProcessTree(node, newShas);
                    continue;
                }

                // Any remaining node must be a TreeForeignBlob; a node of any other type fails
                // this cast.
                ObjectId sha = ProcessBlob((TreeForeignBlob)node);
                newShas.Add(sha);
            }
        }

        ObjectId ProcessBlob(TreeForeignBlob blobNode)
        {
            ObjectId sha = BuildBlob(blobNode);

            if (mPackBuilder != null)
            {
                mLog.DebugFormat("{0} - blob", sha.Sha);
                mPackBuilder.Insert(sha, null);
            }

            blobNode.UpdateRevision(sha.Sha);

            return sha;
        }

        ObjectId BuildBlob(TreeForeignBlob blobNode)
        {
            try
            {
                // All three conditions must hold: LFS handling is on, the file exists on disk, and
                // the filter matches the name. Otherwise the file's own content becomes the blob.
                if (mbHandleGitHubLfs &&
                    File.Exists(blobNode.DiskPath) &&
                    LfsFilter.Matches(blobNode.Name))
                {
                    BlobRequest blobRequest = new BlobRequest();
                    blobRequest.Path = blobNode.DiskPath;

                    using (FileStream fileStream = File.OpenRead(blobNode.DiskPath))
                    {
                        blobRequest.Size = fileStream.Length;
                        blobRequest.Oid = GitLfs.CalculateSha256Hash(fileStream);
                    }

                    mLog.DebugFormat("LFS blob: {0} - {1} bytes", blobNode.Name, blobRequest.Size);
                    mLfsBlobRequests.Add(blobRequest);

                    // The Git blob stores only a pointer built from the SHA-256 hash and size, not
                    // the file's bytes.
                    return mBlobBuilder.BuildLfsBlob(blobRequest.Oid, blobRequest.Size);
                }

                return mBlobBuilder.Build(
                    blobNode.DiskPath,
                    blobNode.Name);
            }
            catch (Exception ex)
            {
                // The fallback name keeps the log message readable when the node has no name.
                string blobName = string.IsNullOrEmpty(blobNode.Name) ?
                    "unknown_name" :
                    blobNode.Name;

                // A failure is logged and rethrown, so the tree never records content for this
                // file that it does not have.
                mLog.ErrorFormat(
                    "The blob with name '{0}' cannot be processed. Error: {1}",
                    blobName,
                    ex.Message);

                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                // throw; rethrows the same exception with its original stack trace.
                throw;
            }
        }

        void CheckValidNode(TreeForeignNode tree)
        {
            // Non-reference nodes always pass, because their revision is computed during the walk.
            if (!tree.IsReference)
                return;

            // A reference is not rebuilt, so it must carry a revision other than null, empty or
            // NO_REVISION.
            if (!ForeignRevision.IsNullOrEmpty(tree.Revision))
                return;

            throw new ForeignSCMLocalizableException("BisyncReferenceWithoutSha");
        }

        readonly BlobBuilder mBlobBuilder;
        readonly TreeBuilder mTreeBuilder;
        /// <summary>
        /// This is optional: when it is null, objects are only written as files and never inserted
        /// into a pack.
        /// </summary>
        readonly PackBuilder mPackBuilder;
        readonly bool mbHandleGitHubLfs;

        // Each LFS blob is just a pointer to the actual binary in the disk
        List<BlobRequest> mLfsBlobRequests = new List<BlobRequest>();

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}
