using System;
using System.Linq;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class GetDiffPlasticLink
    {
        public static string From(
            RepositorySpec repSpec,
            RepObjectInfo srcObjectInfo,
            RepObjectInfo dstObjectInfo)
        {
            // A null source selects a link built from the destination alone.
            string resource = srcObjectInfo != null
                ? GetTwoObjectsResource(srcObjectInfo, dstObjectInfo)
                : GetSingleObjectResource(dstObjectInfo);

            return BuildLink(
                GetServer.FromRepositorySpec(repSpec), repSpec.Name, resource);
        }

        public static string FromChangesetId(
            RepositorySpec repSpec,
            long createdChangesetId)
        {
            return BuildLink(
                GetServer.FromRepositorySpec(repSpec), repSpec.Name,
                GetChangesetResource(createdChangesetId));
        }

        public static string BuildLink(string server, string repoName, string resource)
        {
            return string.Format("plastic://{0}/repos/{1}/{2}/diff",
                server, HttpUtility.UrlEncode(repoName), resource);
        }

        public static string GetChangesetResource(long changesetId)
        {
            // Negative ids are shelvesets addressed by their absolute value: -7 gives
            // "shelvesets/7", while 7 gives "changesets/7".
            if (changesetId < 0)
            {
                return string.Format("shelvesets/{0}", -changesetId);
            }
            
            return string.Format("changesets/{0}", changesetId);
        }

        static string GetSingleObjectResource(RepObjectInfo repObjectInfo)
        {
            if (repObjectInfo is ChangesetInfo)
            {
                return GetChangesetResource(
                    ((ChangesetInfo)repObjectInfo).ChangesetId);
            }

            if (repObjectInfo is BranchInfo)
            {
                return GetBranchResource((BranchInfo)repObjectInfo);
            }

            if (repObjectInfo is MarkerInfo)
            {
                return GeLabelResource((MarkerInfo)repObjectInfo);
            }

            // Any other object kind yields an empty resource.
            return string.Empty;
        }
        
        static string GetTwoObjectsResource(
            RepObjectInfo srcRepObjectInfo,
            RepObjectInfo dstRepObjectInfo)
        {
            // A range exists only for two changesets, as in "changesets/3..9", or for two labels.
            // Mixed kinds or branches give an empty resource, and changeset ids are used as they
            // are, without the shelveset sign handling.
            if (srcRepObjectInfo is ChangesetInfo && dstRepObjectInfo is ChangesetInfo)
            {
                return string.Format("changesets/{0}..{1}",
                    ((ChangesetInfo)srcRepObjectInfo).ChangesetId,
                    ((ChangesetInfo)dstRepObjectInfo).ChangesetId);
            }

            if (srcRepObjectInfo is MarkerInfo && dstRepObjectInfo is MarkerInfo)
            {
                return string.Format("labels/{0}..{1}",
                    HttpUtility.UrlEncode(((MarkerInfo)srcRepObjectInfo).Name),
                    HttpUtility.UrlEncode(((MarkerInfo)dstRepObjectInfo).Name));
            }
            
            return string.Empty;
        }

        static string GetBranchResource(BranchInfo branchInfo)
        {
            // Each segment is encoded on its own so the slashes stay as separators. "/main/task 1"
            // is trimmed to "main/task 1", split into "main" and "task 1", encoded and rejoined
            // after "branches/". Empty segments from doubled slashes are dropped.
            string urlEncodedBranch = string.Join(
                "/",
                branchInfo.BranchName.TrimStart("/".ToCharArray()).Split(
                    new string[] { "/" },
                    StringSplitOptions.RemoveEmptyEntries).Select(
                    (string part) =>
                    {
                        return HttpUtility.UrlEncode(part);
                    }).ToArray());

            return string.Format("branches/{0}", urlEncodedBranch);
        }

        static string GeLabelResource(MarkerInfo labelInfo)
        {
            return string.Format("labels/{0}", HttpUtility.UrlEncode(labelInfo.Name));
        }
    }
}
