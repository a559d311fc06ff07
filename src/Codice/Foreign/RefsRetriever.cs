/*
 * Connects to a Git remote for fetching and lists its branch and tag references, limited to the
 * refs that the heads and tags refspecs match. The remote's reference list is read once, after
 * connecting on demand, and cached for both GetHeads and GetTags. Connect and disconnect are
 * guarded by a flag, so repeated calls do nothing.
 */
using System.Collections.Generic;
using System.Net;

using LibGit2Sharp;

namespace Codice.Foreign
{
    internal class RefsRetriever
    {
        internal Remote GitRemote { get { return mRemote; } }

        internal RefsRetriever(
            string serverUri,
            string user,
            string pwd)
        {
            string[] strRefSpecs =
            {
               HEADS_REFS,
               TAGS_REFS
            };

            mRemote = new Remote(serverUri, strRefSpecs);
            mServerUri = serverUri;

            // Credentials are attached only when a user name is given; otherwise the remote is
            // used without them.
            if (string.IsNullOrEmpty(user))
                return;

            mRemote.Credentials = new NetworkCredential(user, pwd);
        }

        internal void ConnectRemote()
        {
            if (mbIsConnected)
                return;

            // Authentication failures become ForeignSCMInvalidCredentialsException. Any other
            // failure is rethrown as a localizable connect error whose message is built from the
            // exception and the server URI. The flag is set only after Connect succeeds, so a
            // failed attempt can be retried.
            try
            {
                mRemote.Connect(RemoteDirection.FetchFromRemote);
                mbIsConnected = true;
            }
            catch (InvalidCredentialsException)
            {
                throw new ForeignSCMInvalidCredentialsException();
            }
            catch (System.Exception ex)
            {
                throw new ForeignSCMLocalizableException(
                    "BisyncConnectException",
                    CheckMonoTlsError.GetMessageFromException(ex, mServerUri));
            }
        }

        internal void DisconnectRemote()
        {
            if (!mbIsConnected)
                return;

            mRemote.Disconnect();
            mbIsConnected = false;
        }

        internal List<PktRef> GetTags()
        {
            return FilterReferences(TAGS_REFS_DEFINITION);
        }

        internal List<PktRef> GetHeads()
        {
            return FilterReferences(HEADS_REFS_DEFINITION);
        }

        List<PktRef> FilterReferences(string filter)
        {
            List<PktRef> references = new List<PktRef>();

            foreach (PktRef reference in GetReferences())
            {
                if (reference.Name.StartsWith(filter))
                    references.Add(reference);
            }

            return references;
        }

        List<PktRef> GetReferences()
        {
            // The cache survives DisconnectRemote, so later calls return the first list without
            // reconnecting.
            if (mReferences == null)
                mReferences = GetMatchedReferences();

            return mReferences;
        }

        List<PktRef> GetMatchedReferences()
        {
            ConnectRemote();

            // MatchingRefs is loaded into a dictionary used as a set, which gives constant-time
            // membership checks while scanning mRemote.Refs.
            Dictionary<string, object> matchingRefs = GetRefsCache();

            List<PktRef> matchedRefs = new List<PktRef>();

            foreach (PktRef pktRef in mRemote.Refs)
            {
                if (!matchingRefs.ContainsKey(pktRef.Name))
                    continue;

                matchedRefs.Add(pktRef);
            }

            return matchedRefs;
        }

        Dictionary<string, object> GetRefsCache()
        {
            Dictionary<string, object> refsCache = new Dictionary<string, object>();

            foreach (string refname in mRemote.MatchingRefs)
            {
                refsCache[refname] = null;
            }

            return refsCache;
        }

        internal const string HEADS_REFS = "refs/heads/*";
        const string TAGS_REFS = "refs/tags/*";

        const string HEADS_REFS_DEFINITION = "refs/heads/";
        const string TAGS_REFS_DEFINITION = "refs/tags/";

        Remote mRemote;
        List<PktRef> mReferences;
        bool mbIsConnected;

        readonly string mServerUri;
    }
}
