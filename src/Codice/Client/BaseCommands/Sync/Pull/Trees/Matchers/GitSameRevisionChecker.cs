using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    /// <summary>
    /// Tells whether a plastic revision holds the same content as a git blob, given the blob's
    /// hex object id. A revision hashed as a git object id is compared at once; any other
    /// revision's content is downloaded and its git object id computed, once per revision.
    /// Without a downloader, only the first kind can match.
    /// </summary>
    internal class GitSameRevisionChecker
    {
        internal GitSameRevisionChecker(IPlasticCachedDownloader plasticDataDownloader)
        {
            mDownloader = plasticDataDownloader;
        }

        internal bool IsSameRevision(string gitRevision, RevisionInfo revInfo)
        {
            if (string.IsNullOrEmpty(gitRevision) || revInfo == null)
                return false;

            if (revInfo.Type == EnumRevisionType.enDirectory)
                return false;

            string revisionOid = GetGitObjectId(revInfo);

            if (revisionOid == null)
                return false;

            return string.Equals(revisionOid, gitRevision, StringComparison.OrdinalIgnoreCase);
        }

        string GetGitObjectId(RevisionInfo revInfo)
        {
            if (!revInfo.Hash.IsEmpty &&
                revInfo.Hash.HashAlgorithm == HashAlgorithmType.GitSha1Oid)
            {
                return Convert.ToHexString(revInfo.Hash.Hash).ToLowerInvariant();
            }

            string result;
            if (mComputedOids.TryGetValue(revInfo.Id, out result))
                return result;

            result = ComputeGitObjectId(revInfo);
            mComputedOids[revInfo.Id] = result;
            return result;
        }

        string ComputeGitObjectId(RevisionInfo revInfo)
        {
            if (mDownloader == null)
                return null;

            string path = mDownloader.GetDataDiskPath(revInfo);

            if (path == null)
                return null;

            mDownloader.DownloadAll();

            if (!File.Exists(path))
                return null;

            using (FileStream stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return Convert.ToHexString(
                    CryptoServices.ComputeHash(HashAlgorithmType.GitSha1Oid, stream))
                    .ToLowerInvariant();
            }
        }

        readonly IPlasticCachedDownloader mDownloader;
        readonly Dictionary<long, string> mComputedOids = new Dictionary<long, string>();
    }
}
