using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.Tree;

using PlasticGui.WorkspaceWindow.Merge.MultiFile;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// The contents and trees of the revisions the multi-file stages read, each revision written
    /// and parsed once. Content files keep the item's extension.
    /// </summary>
    public class ContributorTreeNodes
    {
        /// <summary>
        /// The items of every file in conflict, whether or not they give candidates: their
        /// one-sided differences are not taken again.
        /// </summary>
        public HashSet<long> ConflictItemIds
        {
            get { return mConflictItemIds; }
        }

        public string GetContentPath(
            RevisionInfo revInfo, string extension, IGetRevisionContent getRevisionContent)
        {
            if (revInfo == null)
                return null;

            string key = GetKey(revInfo);
            string result;
            if (mPaths.TryGetValue(key, out result))
                return result;

            result = Path.Combine(
                Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            getRevisionContent.WriteToTemporaryFile(revInfo, result);

            mPaths.Add(key, result);
            return result;
        }

        /// <summary>
        /// The tree of the revision, or of an empty file when there is no revision. Null when
        /// the revision doesn't parse clean.
        /// </summary>
        public TreeNode GetTree(
            RevisionInfo revInfo,
            LanguageInfo languageInfo,
            IGetRevisionContent getRevisionContent)
        {
            IParser parser = SemanticParserCache.GetSemanticParser(languageInfo);
            if (parser == null)
                return null;

            if (revInfo == null)
                return parser.Parse(string.Empty, string.Empty);

            string key = GetKey(revInfo);
            TreeNode result;
            if (mTrees.TryGetValue(key, out result))
                return result;

            string path = GetContentPath(revInfo, languageInfo.Extension, getRevisionContent);

            try
            {
                Encoding encoding;
                result = AutomaticSemanticMerge.ParseFile(parser, path, out encoding);
            }
            catch (Exception)
            {
                result = null;
            }

            mTrees.Add(key, result);
            return result;
        }

        static string GetKey(RevisionInfo revInfo)
        {
            return string.Format("{0}:{1}", revInfo.RepId, revInfo.Id);
        }

        readonly HashSet<long> mConflictItemIds = new HashSet<long>();
        readonly Dictionary<string, string> mPaths = new Dictionary<string, string>();
        readonly Dictionary<string, TreeNode> mTrees = new Dictionary<string, TreeNode>();
    }
}
