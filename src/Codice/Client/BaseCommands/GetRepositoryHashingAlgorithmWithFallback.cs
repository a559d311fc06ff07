/*
 * Picks a repository's hash algorithm, replacing MD5 with SHA-1 when the client config reports
 * FIPS compliance, and maps merge request statuses to and from display names by their position in
 * a list.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands
{
    public static class GetRepositoryHashingAlgorithmWithFallback
    {
        public static Utils.HashAlgorithmType Get(
            IRepositoryHandler repositoryHandler, RepId repId)
        {
            Utils.HashAlgorithmType hashAlgorithm =
                repositoryHandler.GetRepositoryHashingAlgorithm(repId);

            // Any algorithm other than MD5 is returned as is; only MD5 under FIPS mode falls back
            // to SHA-1.
            if (hashAlgorithm != Utils.HashAlgorithmType.Md5)
                return hashAlgorithm;

            if (!ClientConfig.IsFIPSCompliant())
                return hashAlgorithm;

            return Utils.HashAlgorithmType.Sha1;
        }
    }
    public static class MergeRequestStatusNames
    {
        /// <summary>
        /// The order must follow the enum's integer values, since GetName and TryGetStatus convert
        /// by list index.
        /// </summary>
        static readonly List<string> mNames = new List<string>()
        {
            "None",
            "Draft",
            "Closed",
            "Open",
            "Merged",
        };

        public static string GetName(MergeRequestStatus status)
        {
            return mNames[(int)status];
        }

        public static bool TryGetStatus(string name, out MergeRequestStatus status)
        {
            status = MergeRequestStatus.None;

            // Matching ignores case: "draft" finds index 1, which is cast straight to the status;
            // an unknown name leaves None and returns false.
            int index = mNames.FindIndex(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return false;

            status = (MergeRequestStatus)index;
            return true;
        }

        public static string GetAllNames()
        {
            List<string> names = new List<string>(mNames);
            // None is dropped from the copy, so the joined text is "Draft, Closed, Open, Merged".
            names.Remove(GetName(MergeRequestStatus.None));
            return string.Join(", ", names.ToArray());
        }
    }
}
