/*
 * Indexes a list of DownloadFileInfo by RevIdToDownload and splits it into revisions that occur
 * once and revisions shared by several entries. After Build, each revision id is in exactly one of
 * the two dictionaries. A shared id's list holds every info with that id: the later ones in input
 * order, then the first one seen. For example, A, B and C with id 5 give [B, C, A] in the
 * duplicates map and no entry for 5 in the unique map. The public constructor leaves both maps
 * empty, so only Build yields a filled finder.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Download
{
    internal class DownloadFileInfoFinder
    {
        public DownloadFileInfoFinder()
        {
        }

        internal static DownloadFileInfoFinder Build(IList<DownloadFileInfo> infos)
        {
            DownloadFileInfoFinder result = new DownloadFileInfoFinder();
            result.InitializeInfoCache(infos);

            return result;
        }

        internal bool TryGetUniqueFileInfo(
            long revId, out DownloadFileInfo result)
        {
            return mInfoCache.TryGetValue(revId, out result);
        }

        internal bool TryGetDuplicatedFileInfos(
            long revId, out List<DownloadFileInfo> result)
        {
            return mDuplicatedInfoCache.TryGetValue(revId, out result);
        }

        /// <summary>
        /// On the first sight of an id, the info goes into the unique map. Every later info with
        /// that id goes into the duplicates list, and the first one stays in the unique map until
        /// CleanDuplicatedEntries runs.
        /// </summary>
        void InitializeInfoCache(IList<DownloadFileInfo> infos)
        {
            foreach (DownloadFileInfo info in infos)
            {
                long revId = info.RevIdToDownload;

                if (!mInfoCache.ContainsKey(revId))
                {
                    mInfoCache[revId] = info;
                    continue;
                }

                AddDuplicatedEntry(revId, info);
            }

            // Must run after the loop, so that each id's first entry is moved once all its
            // duplicates are known.
            CleanDuplicatedEntries();
        }

        void AddDuplicatedEntry(long id, DownloadFileInfo info)
        {
            List<DownloadFileInfo> duplicatedInfos;

            if (!mDuplicatedInfoCache.TryGetValue(id, out duplicatedInfos))
            {
                duplicatedInfos = new List<DownloadFileInfo>();
                mDuplicatedInfoCache[id] = duplicatedInfos;
            }

            duplicatedInfos.Add(info);
        }

        void CleanDuplicatedEntries()
        {
            foreach (KeyValuePair<long, List<DownloadFileInfo>> duplicatedEntry
                in mDuplicatedInfoCache)
            {
                DownloadFileInfo uniqueInfo;
                if (!mInfoCache.TryGetValue(duplicatedEntry.Key, out uniqueInfo))
                    continue;

                // Appending to the list changes a value, not the duplicates dictionary being
                // enumerated, and the removal hits the other dictionary, so the foreach stays
                // valid.
                duplicatedEntry.Value.Add(uniqueInfo);
                mInfoCache.Remove(duplicatedEntry.Key);
            }
        }

        Dictionary<long, DownloadFileInfo> mInfoCache =
            new Dictionary<long, DownloadFileInfo>();
        Dictionary<long, List<DownloadFileInfo>> mDuplicatedInfoCache =
            new Dictionary<long, List<DownloadFileInfo>>();
    }
}
