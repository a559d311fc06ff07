/*
 * Builds Git commit objects from changesets and prepares symlink files for export.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitExportChangesetOperations
    {
        /// <summary>
        /// Parent and merge hashes come from the stored mapping of changesets to Git. The owner is
        /// resolved to a user name, and stored extended commit info is read onto the result. With
        /// no merges, the commit has only its parent.
        /// </summary>
        public static GitCommit BuildGitCommit(
            SyncStorage readonlyStorage,
            ChangesetInfo changeset,
            List<long> merges)
        {
            string owner = UserInfo.Get().GetNameFromSeidOnDefaultServer(changeset.Owner);

            string parentGitHash = readonlyStorage.GetChangesetMapping(
                changeset.ParentId);

            GitCommit result = new GitCommit(
                owner,
                changeset.Comment,
                GetForeignDateTime(changeset),
                null,
                parentGitHash);

            readonlyStorage.ReadExtendedGitCommitInfo(
                changeset.ChangesetId, result);

            if (merges == null || merges.Count == 0)
                return result;

            foreach (long merge in merges)
            {
                result.AddMerge(readonlyStorage.GetChangesetMapping(merge));
            }

            return result;
        }

        public static void ConvertSymlinks(List<string> symlinks)
        {
            if (symlinks == null)
                return;

            // A null list does nothing; otherwise each path is passed to the Unicode-to-ASCII
            // converter.
            foreach (string symlinkPath in symlinks)
            {
                SymlinkConverter.ConvertEncodingFromUnicodeToAscii(symlinkPath);
            }
        }

        static DateTime GetForeignDateTime(ChangesetInfo changeset)
        {
            // Better to commit with local time
            return changeset.LocalTimeStamp;
        }
    }
}
