using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server.Git.Lfs;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    /// <summary>
    /// Reads the git configuration files (.gitattributes, .lfsconfig) at the root of the GIT
    /// branch of a workbench: the branch of its last synced changeset, at its head. Returns the
    /// file's lines, or null when the repository has no synced changeset or the file is missing.
    /// </summary>
    internal static class ReadGitConfigurationFiles
    {
        internal static List<string> ReadGitAttributes(uint orgId, RepId repId, SEID user)
        {
            return ReadRootFile(orgId, repId, GIT_ATTRIBUTES_FILE_NAME, null, user);
        }

        /// <summary>
        /// isLfsRevision may be null. A .lfsconfig stored in Git LFS holds only its pointer
        /// until hydrated, so it counts as missing.
        /// </summary>
        internal static List<string> ReadLfsConfig(
            uint orgId, RepId repId, Predicate<int> isLfsRevision, SEID user)
        {
            return ReadRootFile(orgId, repId, ParseGitLfsConfig.FILE_NAME, isLfsRevision, user);
        }

        static List<string> ReadRootFile(
            uint orgId, RepId repId, string fileName, Predicate<int> isLfsRevision, SEID user)
        {
            long syncCsetId;
            if (!WorkbenchSyncChangesetAttribute.TryGetCsetId(orgId, repId, out syncCsetId))
                return null;

            IDataQuery query = DataQueryFactory.Get();

            ChangesetInfo syncCset = query.FindChangesetByNumber(
                orgId, repId, syncCsetId, Constants.IMPLICIT_TRANSACTION);
            BranchInfo gitBranch = query.GetBranchInfo(
                orgId, repId, syncCset.BranchId, Constants.IMPLICIT_TRANSACTION);

            TreeNode root = query.GetChangesetTree(
                orgId, repId, gitBranch.Changeset, false, "/", Constants.IMPLICIT_TRANSACTION);

            TreeNode file = FindNode.FindNodeForPath(
                fileName.AsSpan(), root, StringComparison.Ordinal);

            if (file == null || file.IsDirectory() || file.RevInfo == null)
                return null;

            if (isLfsRevision != null && isLfsRevision((int)file.RevInfo.Id))
                return null;

            using (MemoryStream content = new MemoryStream())
            {
                DataFromDB.WriteToStream(orgId, repId, file.RevInfo.Id, content, user);

                return SplitLines(Encoding.UTF8.GetString(content.GetBuffer(), 0, (int)content.Length));
            }
        }

        static List<string> SplitLines(string text)
        {
            return new List<string>(text.Split(
                new string[] { "\r\n", "\n" }, StringSplitOptions.None));
        }

        const string GIT_ATTRIBUTES_FILE_NAME = ".gitattributes";
    }
}
