/*
 * Caches Git blobs fetched through an IGitPuller as temporary files keyed by blob id, so each blob
 * is fetched at most once per instance. Dispose clears the cache and hands the temporary files to
 * TmpFiles for removal.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    internal class GitCachedDataPuller : IGitCachedDataPuller, IDisposable
    {
        internal GitCachedDataPuller(IGitPuller gitPuller)
        {
            mGitPuller = gitPuller;
        }

        public GitFileData GetFile(string blob)
        {
            GitFileData fileData;

            if (mCache.TryGetValue(blob, out fileData))
                return fileData;

            // If the fetch throws, nothing is cached, so a later call for the same blob tries
            // again.
            fileData = GetFromGitPuller(blob);
            mCache[blob] = fileData;

            return fileData;
        }

        GitFileData GetFromGitPuller(string blob)
        {
            string tmpFile = mTmpFiles.GetTmpFile();

            GitFileData fileData = new GitFileData()
            {
                Path = tmpFile,
                Size = mGitPuller.GetFile(blob, tmpFile),
            };

            return fileData;
        }

        public void Dispose()
        {
            mCache.Clear();
            mTmpFiles.RemoveTmpFiles();
        }

        readonly IGitPuller mGitPuller;

        readonly Dictionary<string, GitFileData> mCache =
            new Dictionary<string, GitFileData>();

        readonly TmpFiles mTmpFiles = new TmpFiles();
    }
}
