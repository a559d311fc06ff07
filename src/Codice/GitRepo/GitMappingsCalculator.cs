/*
 * Turns an ordered list of Plastic changesets into Git commit SHAs and saves each mapping. For
 * each changeset, ExportMappings fetches its tree, builds the foreign tree and downloads the file
 * contents, converts symlinks, and updates git modules for xlinks. It then builds the commit, has
 * GitMapper compute its SHA, maps the trees into the revision storage, and saves the
 * changeset-to-SHA mapping. The CancelToken is checked before the tree is fetched, before the
 * foreign tree is built and after the download.
 */
using System.Collections.Generic;
using System.Threading;

using LibGit2Sharp;

using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Xlinks.Git;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;

namespace Codice.GitRepo
{
    public static class GitMappingsCalculator
    {
        /// <summary>
        /// ExportMappings calls Get once with changeset id 0 to get the root item id, then once per
        /// changeset for that changeset's tree.
        /// </summary>
        public interface IGetPartialChangesetTree
        {
            Codice.CM.Common.Tree.TreeNode Get(
                CM.Common.RepId repId, long csetId);
        }

        /// <summary>
        /// A counter that, once incremented, makes IsCanceled true for good. Interlocked keeps the
        /// increment and the read atomic between the thread that calls Stop and the mapping thread.
        /// </summary>
        internal class CancelToken
        {
            internal void CancelOperation()
            {
                Interlocked.Increment(ref mCancelValue);
            }

            internal bool IsCanceled()
            {
                return Interlocked.Read(ref mCancelValue) > 0;
            }

            long mCancelValue;
        }

        internal static void ExportMappings(
            CM.Common.RepositoryInfo repInfo,
            IList<Codice.CM.Common.ChangesetInfo> changesets,
            IList<Codice.CM.Common.MergeLink> merges,
            GitXlinkTranslator xlinkTranslator,
            IGetPartialChangesetTree getPartialChangesetTreeTree,
            GitRevisionStorage revisionStorage,
            SyncStorage storage,
            CancelToken cancelToken)
        {
            // With no changesets, nothing is built or downloaded.
            if (changesets == null || changesets.Count == 0)
                return;

            GitMapper commitShaCalculator = new GitMapper(storage.GetObjectsFolder());

            SyncFileDownloader downloader = new SyncFileDownloader(repInfo.Server, repInfo.Id);
            var treeMapper = new GitRevisionTreeMapper(revisionStorage);
            var xlinkPusher = new GitXlinkPusher(downloader, xlinkTranslator);

            ChangesetList csetList = new ChangesetList(changesets, merges);

            // Paths are not needed so xlink pushed will create .git/modules folders in the root.
            long rootItemId = getPartialChangesetTreeTree.Get(repInfo.Id, 0).RevInfo.Id;

            ForeignTreeBuilder foreignTreeBuilder = ForeignTreeBuilder.BuildForGitServer(
                revisionStorage, xlinkTranslator, downloader, rootItemId, repInfo.Name);

            // Progress in the log counts from 1, for example "(3/10)" for the third of ten
            // changesets.
            int totalCsetsCount = csetList.GetChangesetCount();
            int idx = 1;
            while (csetList.HasMoreChangeset())
            {
                // Changesets saved before a cancellation keep their mappings. Their ids are passed
                // as already mapped to the next walk.
                if (cancelToken.IsCanceled())
                    return;

                CM.Common.ChangesetInfo currentCsetInfo = csetList.NextChangeset();

                mLog.InfoFormat("Going to calculate mappings for cs:{0} ({1}/{2})",
                    currentCsetInfo.ChangesetId, idx++, totalCsetsCount);

                CM.Common.Tree.TreeNode tree =
                    getPartialChangesetTreeTree.Get(repInfo.Id, currentCsetInfo.ChangesetId);

                if (cancelToken.IsCanceled())
                    return;

                Codice.Foreign.TreeForeignNode foreignTree = foreignTreeBuilder.BuildForeignTree(tree);
                // Contents are downloaded after the foreign tree is built and before symlinks are
                // converted and the commit is computed.
                downloader.DownloadAll();
                GitExportChangesetOperations.ConvertSymlinks(foreignTreeBuilder.Symlinks);

                // This is the only cancellation point after the download for this changeset, so it
                // removes the downloaded files before returning.
                if (cancelToken.IsCanceled())
                {
                    downloader.RemoveDownloadedFiles();
                    return;
                }

                xlinkPusher.UpdateGitModules(foreignTree, tree);

                Codice.Foreign.GitCommit gitCommit = GitExportChangesetOperations.BuildGitCommit(
                    storage, currentCsetInfo,
                    csetList.GetMerges(currentCsetInfo));

                string commitSha = commitShaCalculator.CalculateMappings(gitCommit, foreignTree);

                // Runs after the SHA is computed and before the mapping is saved.
                treeMapper.MapTrees(tree, foreignTree, null, null);

                // Saved one changeset at a time, so the work already done survives a later failure
                // or cancellation.
                storage.SaveGitPushedChangesetMapping(
                    currentCsetInfo.ChangesetId, commitSha);

                // Downloaded files are removed after each changeset, so they do not build up over
                // the loop.
                downloader.RemoveDownloadedFiles();
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Git");
    }
}
