using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.Commands.Tree;
using Codice.CM.Client.Differences;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    /// <summary>
    /// Text content of the deleted file a similar-file search is looking a match for. Its data
    /// is the stored revision, downloaded on first use; the comparable is kept until
    /// ResetDiffComparable, which the finder calls when it moves to the next deleted file.
    /// </summary>
    internal class DeletedTxtDiffContentProvider :
        FileSimilarityCalculator.ITxtContentInfoProvider<TreeChangedNode>
    {
        internal DeletedTxtDiffContentProvider(
            IPlasticCachedDownloader plasticDataDownloader,
            SimilarityMatcherTxtDiffComparableBuilder builder)
        {
            mDownloader = plasticDataDownloader;
            mBuilder = builder;
        }

        internal void ResetDiffComparable()
        {
            mDiffComparable = null;
        }

        public long GetSize(TreeChangedNode deleted)
        {
            return deleted.RevInfo.Size;
        }

        public IDiffComparable GetDiffComparable(TreeChangedNode deleted)
        {
            if (mDiffComparable != null)
                return mDiffComparable;

            string path = mDownloader.GetDataDiskPath(deleted.RevInfo);
            mDownloader.DownloadAll();

            mDiffComparable = mBuilder.BuildDiffComparable(path);
            return mDiffComparable;
        }

        IDiffComparable mDiffComparable;

        readonly IPlasticCachedDownloader mDownloader;
        readonly SimilarityMatcherTxtDiffComparableBuilder mBuilder;
    }

    /// <summary>
    /// Text content of the added files that are candidates for a deleted one. New data from git
    /// is read from the file the puller wrote; an added node that reuses a stored revision gets
    /// its data downloaded, all the candidates' at once by DownloadAllReusedRevisionData.
    /// Comparables are kept per node, since a candidate is compared with several deleted files.
    /// </summary>
    internal class AddedTxtDiffContentProvider :
        FileSimilarityCalculator.ITxtContentInfoProvider<TreeChangedNode>
    {
        internal AddedTxtDiffContentProvider(
            IPlasticCachedDownloader plasticDataDownloader,
            SimilarityMatcherTxtDiffComparableBuilder builder)
        {
            mDownloader = plasticDataDownloader;
            mBuilder = builder;
        }

        internal void DownloadAllReusedRevisionData(IList<TreeChangedNode> candidates)
        {
            bool bAnyToDownload = false;

            foreach (TreeChangedNode candidate in candidates)
            {
                if (GetNewDataDiskPath(candidate) != null)
                    continue;

                if (candidate.RevInfo == null)
                    continue;

                mDownloader.GetDataDiskPath(candidate.RevInfo);
                bAnyToDownload = true;
            }

            if (bAnyToDownload)
                mDownloader.DownloadAll();
        }

        public long GetSize(TreeChangedNode added)
        {
            if (added.CheckinData != null)
                return added.CheckinData.Size;

            return added.RevInfo.Size;
        }

        public IDiffComparable GetDiffComparable(TreeChangedNode added)
        {
            IDiffComparable result;
            if (mDiffComparables.TryGetValue(added, out result))
                return result;

            string path = GetNewDataDiskPath(added);

            if (path == null)
            {
                path = mDownloader.GetDataDiskPath(added.RevInfo);
                mDownloader.DownloadAll();
            }

            result = mBuilder.BuildDiffComparable(path);
            mDiffComparables.Add(added, result);
            return result;
        }

        static string GetNewDataDiskPath(TreeChangedNode added)
        {
            GitPullerNewDataCheckinData newData =
                added.CheckinData as GitPullerNewDataCheckinData;

            if (newData == null || string.IsNullOrEmpty(newData.DiskPath))
                return null;

            return newData.DiskPath;
        }

        readonly Dictionary<TreeChangedNode, IDiffComparable> mDiffComparables =
            new Dictionary<TreeChangedNode, IDiffComparable>(
                ReferenceEqualityComparer<TreeChangedNode>.Instance);

        readonly IPlasticCachedDownloader mDownloader;
        readonly SimilarityMatcherTxtDiffComparableBuilder mBuilder;

        sealed class ReferenceEqualityComparer<T> : IEqualityComparer<T> where T : class
        {
            internal static readonly ReferenceEqualityComparer<T> Instance =
                new ReferenceEqualityComparer<T>();

            public bool Equals(T x, T y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
