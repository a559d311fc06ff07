/*
 * Translates remote Git reference names into flat names without slashes and records which commit
 * SHA belongs to which flat name. Construction maps every head and tag. Heads lose their prefix,
 * and tags get a "tag-" prefix repeated until it no longer equals any head name. Callers then
 * attach commits through MapCommitToReference and read the name back by SHA with GetReference.
 */
using System;
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class ReferenceMapper
    {
        internal ReferenceMapper(List<PktRef> heads, List<PktRef> tags)
        {
            BuildReferencesMapping(heads, tags);
        }

        public static string GetHeadName(string refspec)
        {
            return GetRefName(refspec, mDefaultHeadsPrefix);
        }

        public static string GetTagName(string refspec)
        {
            return GetRefName(refspec, mDefaultTagsPrefix);
        }

        internal string GetReference(string sha)
        {
            string refName;
            if (mCommitReferenceMapping.TryGetValue(sha, out refName))
                return refName;

            return null;
        }

        internal void MapCommitToReference(GitObject commit, PktRef reference)
        {
            // The reference must be one of the heads or tags given to the constructor; otherwise
            // the dictionary lookup throws KeyNotFoundException.
            MapCommitToReference(commit, mReferenceNameMapping[reference.Name]);
        }

        internal void MapCommitToReference(GitObject commit, string refName)
        {
            mCommitReferenceMapping[commit.Sha] = refName;
        }

        internal bool IsCommitReferencedByHead(GitObject commit)
        {
            if (commit == null)
                return false;

            return mCommitsReferencedByHead.ContainsKey(commit.Sha);
        }

        internal static bool IsMainBranch(string refspec, string gitMainBranchName)
        {
            return refspec.EndsWith("/" + gitMainBranchName);
        }

        internal static string GetRefNameFromSpec(string refspec, string preffix)
        {
            // Without the expected prefix the whole spec is flattened, so "refs/remotes/x" becomes
            // "refs-remotes-x". With the prefix, only the prefix is cut and any slashes remain.
            if (!refspec.StartsWith(preffix))
                return GetCleanRefname(refspec);

            return refspec.Substring(preffix.Length);
        }

        static string GetRefName(string refspec, string preffix)
        {
            string refName = GetRefNameFromSpec(refspec, preffix);
            return GetCleanRefname(refName);
        }

        void BuildReferencesMapping(
            List<PktRef> heads,
            List<PktRef> tags)
        {
            Dictionary<string, object> clashingDictionary = new Dictionary<string, object>();

            foreach (PktRef head in heads)
            {
                mCommitsReferencedByHead[head.Id.Sha] = null;

                string refName = GetHeadName(head.Name);

                if (!clashingDictionary.ContainsKey(refName))
                    clashingDictionary.Add(refName, null);

                // Add throws on a duplicate ref name, so the names across heads and tags must not
                // repeat.
                mReferenceNameMapping.Add(head.Name, refName);
            }

            foreach (PktRef tag in tags)
            {
                string tagName = GetTagName(tag.Name);

                // Tags are checked only against head names, not against each other. Example: head
                // "refs/heads/tag-v1" and tag "refs/tags/v1" first give "tag-v1", which clashes,
                // so the tag becomes "tag-tag-v1".
                do
                {
                    tagName = "tag-" + tagName;
                } while (clashingDictionary.ContainsKey(tagName));

                mReferenceNameMapping.Add(tag.Name, tagName);
            }
        }

        static string GetCleanRefname(string refname)
        {
            refname = refname.Replace('/', '-');

            // Strips the "^{}" suffix that marks a peeled tag, so "refs/tags/v1^{}" ends up as
            // "v1".
            if (!refname.EndsWith(mTagRefSuffix))
                return refname;

            return refname.Substring(0, refname.Length - mTagRefSuffix.Length);
        }

        Dictionary<string, object> mCommitsReferencedByHead = new Dictionary<string, object>();
        Dictionary<string, string> mCommitReferenceMapping = new Dictionary<string, string>();
        Dictionary<string, string> mReferenceNameMapping = new Dictionary<string, string>();

        const string mDefaultHeadsPrefix = "refs/heads/";
        const string mDefaultTagsPrefix = "refs/tags/";
        const string mTagRefSuffix = "^{}";
    }
}
