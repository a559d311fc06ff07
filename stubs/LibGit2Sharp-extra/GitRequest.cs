// Stands in for the GitRequest type of the LibGit2Sharp build the code was written against, which
// the served LibGit2Sharp package does not have: a git smart HTTP request split into the
// repository path, the service it asks for and whether it is the reference advertisement.
using System;

namespace LibGit2Sharp
{
    public class GitRequest
    {
        /// <summary>
        /// The repository path, starting with '/', e.g. "/myrep" for "/myrep/info/refs".
        /// </summary>
        public string Repo { get; private set; }
        public GitServerMode Mode { get; private set; }
        public bool IsAdvertisement { get; private set; }
        public string Host { get; private set; }

        public static GitRequest FromUrl(string verb, string rawUrl, string host)
        {
            string path = rawUrl;
            string query = string.Empty;

            int queryIndex = rawUrl.IndexOf('?');
            if (queryIndex != -1)
            {
                path = rawUrl.Substring(0, queryIndex);
                query = rawUrl.Substring(queryIndex + 1);
            }

            GitRequest result = new GitRequest();
            result.Host = host;

            if (path.EndsWith(INFO_REFS, StringComparison.Ordinal))
            {
                result.IsAdvertisement = true;
                result.Repo = path.Substring(0, path.Length - INFO_REFS.Length);
                result.Mode = GetMode(GetQueryValue(query, "service"), rawUrl);
                return result;
            }

            int lastSlash = path.LastIndexOf('/');
            if (lastSlash <= 0)
                throw new ArgumentException(string.Format("Unexpected git request '{0} {1}'", verb, rawUrl));

            result.Repo = path.Substring(0, lastSlash);
            result.Mode = GetMode(path.Substring(lastSlash + 1), rawUrl);
            return result;
        }

        static GitServerMode GetMode(string service, string rawUrl)
        {
            if (service == UPLOAD_PACK)
                return GitServerMode.UploadPack;

            if (service == RECEIVE_PACK)
                return GitServerMode.ReceivePack;

            throw new NotSupportedException(string.Format(
                "The git request '{0}' asks for an unsupported service", rawUrl));
        }

        static string GetQueryValue(string query, string key)
        {
            foreach (string pair in query.Split('&'))
            {
                int index = pair.IndexOf('=');
                if (index == -1)
                    continue;

                if (pair.Substring(0, index) == key)
                    return Uri.UnescapeDataString(pair.Substring(index + 1));
            }

            return null;
        }

        internal const string UPLOAD_PACK = "git-upload-pack";
        internal const string RECEIVE_PACK = "git-receive-pack";
        const string INFO_REFS = "/info/refs";
    }
}
