/*
 * Supplies the remote's branch and tag references, connecting through a RefsRetriever and caching
 * each filtered list on its first request. Filtering drops a reference whose name contains a slash
 * when the flattened form of that name collides with another reference's plain name. Initialize
 * connects up front, and Dispose disconnects the remote.
 */
using System;
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    internal class GitReferences
    {
        internal Remote GitRemote { get { return mRefsRetriever.GitRemote; } }

        internal GitReferences(string serverUri, string user, string password)
        {
            mRefsRetriever = new RefsRetriever(serverUri, user, password);
        }

        internal void Initialize()
        {
            mRefsRetriever.ConnectRemote();
        }

        internal List<PktRef> GetHeads()
        {
            // The filtered list is cached, so later calls return the same list instance without
            // asking the remote again.
            if (mHeads != null)
                return mHeads;

            mHeads = mRefsRetriever.GetHeads();
            mHeads = FilterRefsBasedOnFinalName(mHeads, true);
            return mHeads;
        }

        internal List<PktRef> GetTags()
        {
            if (mTags != null)
                return mTags;

            mTags = mRefsRetriever.GetTags();
            mTags = FilterRefsBasedOnFinalName(mTags, false);
            return mTags;
        }

        internal void Dispose()
        {
            mRefsRetriever.DisconnectRemote();
        }

        List<PktRef> FilterRefsBasedOnFinalName(List<PktRef> refs, bool bIsBranch)
        {
            Dictionary<string, PktRef> referenciedRefs = new Dictionary<string, PktRef>();
            List<PktRef> validRefList = new List<PktRef>();
            List<PktRef> notValidRefList = new List<PktRef>();

            string defaultPrefix = bIsBranch ? mDefaultHeadsPrefix : mDefaultTagsPrefix;

            foreach (PktRef pktRef in refs)
            {
                string refNameFromSpec = ReferenceMapper.GetRefNameFromSpec(
                    pktRef.Name,
                    defaultPrefix);

                // A short name containing a slash will later be flattened into dashes, so it is
                // held back until all plain names are known.
                if (IsTransformableRefName(refNameFromSpec))
                {
                    notValidRefList.Add(pktRef);
                    continue;
                }

                referenciedRefs[refNameFromSpec] = pktRef;
                validRefList.Add(pktRef);
            }

            if (notValidRefList.Count == 0)
                return validRefList;

            // Slashed names are appended after all plain ones, and only when their flattened name
            // is unused. Example: with heads "refs/heads/a-b" and "refs/heads/a/b", the second
            // flattens to "a-b", which is taken, so it is dropped.
            foreach (PktRef unsuedRef in notValidRefList)
            {
                string transformedRefName = bIsBranch ?
                    ReferenceMapper.GetHeadName(unsuedRef.Name) :
                    ReferenceMapper.GetTagName(unsuedRef.Name);

                if (!referenciedRefs.ContainsKey(transformedRefName))
                    validRefList.Add(unsuedRef);
            }

            return validRefList;
        }

        bool IsTransformableRefName(string refName)
        {
            return refName.Contains("/");
        }

        RefsRetriever mRefsRetriever;

        List<PktRef> mHeads;
        List<PktRef> mTags;

        const string mDefaultHeadsPrefix = "refs/heads/";
        const string mDefaultTagsPrefix = "refs/tags/";
    }
}
