/*
 * Gathers the sync state of one repository folder: a ChangesetStorage and a ReferenceStorage
 * loaded by the factory, plus a tab-separated extended commit info file holding the author and
 * committer of pulled git commits. Saving a pulled commit writes both the changeset mapping and
 * that extended line. ReadExtendedGitCommitInfo puts the names and timestamps back on a commit
 * before it is exported. Changeset mappings can be buffered in blocks, while extended info is
 * appended at once. The extended file is read on first use and then kept in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// The sync mappings of one repository: changesets to foreign revisions, and branches and
    /// tags to foreign references. Mappings saved here are written to the repository storage
    /// folder; Close writes any pending ones.
    /// </summary>
    public class SyncStorage
    {
        public IRevisionTranslator RevisionResolver;

        public static SyncStorage BuildSyncStorage(
            string type, string organization, Guid repGuid)
        {
            // A write block of 0 makes every changeset mapping reach the file as soon as it is
            // saved.
            return BuildSyncStorage(type, organization, repGuid, 0);
        }

        public static SyncStorage BuildSyncStorage(
            string type, string organization, Guid repGuid, int csetsWriteBlock)
        {
            SyncStorage result = new SyncStorage(type, organization, repGuid, csetsWriteBlock);
            result.LoadMappings();
            return result;
        }

        public static IReadonlyChangesetStorage GetReadonlyChangesetStorage(
            string type, string organization, Guid repGuid)
        {
            // This is a separate instance loaded once, so mappings saved later through a
            // SyncStorage are not seen by it.
            ChangesetStorage result = new ChangesetStorage(
                SyncStorageFolder.GetRepositoryStorageFolder(type, organization, repGuid), 0);
            result.Initialize();
            return result;
        }

        public void SaveGitPulledChangesetMapping(long csetId, GitCommit commit)
        {
            mChangesetStorage.SaveMapping(csetId, commit.Revision);
            SaveExtendedGitCommitInfo(csetId, commit);
        }

        /// <summary>
        /// Gives back to an exported commit the author and committer it was pulled with, so that
        /// it hashes to the same git revision. Changesets never pulled keep what they have.
        /// </summary>
        public void ReadExtendedGitCommitInfo(long csetId, GitCommit commit)
        {
            string[] fields;
            if (!GetExtendedCommitInfo().TryGetValue(csetId, out fields))
                return;

            // Field 0 is the changeset id. Fields 1 to 3 are the author's name, email and
            // timestamp, and fields 4 to 6 the committer's, in the order SaveExtendedGitCommitInfo
            // writes them.
            commit.SetAuthorInfo(fields[1], fields[2], ParseTimestamp(fields[3]));
            commit.SetCommitterInfo(fields[4], fields[5], ParseTimestamp(fields[6]));
        }

        public void SaveGitPushedChangesetMapping(long csetId, string commitSha)
        {
            mChangesetStorage.SaveMapping(csetId, commitSha);
        }

        public void SaveBranchMapping(long brId, string reference, long csetId)
        {
            mReferenceStorage.SaveMapping(brId, reference, csetId);
        }

        public void SaveTagMapping(long markerId, string tagName, long csetId)
        {
            mReferenceStorage.SaveMapping(markerId, tagName, csetId);
        }

        public TranslatedForeignReference GetBranchMapping(long brId)
        {
            return mReferenceStorage.GetMapping(brId);
        }

        public TranslatedForeignReference GetTagMapping(long markerId)
        {
            return mReferenceStorage.GetMapping(markerId);
        }

        public long GetChangesetMapping(string commit)
        {
            return mChangesetStorage.GetChangesetId(commit);
        }

        public string GetChangesetMapping(long csetId)
        {
            return mChangesetStorage.GetForeignRevision(csetId);
        }

        public bool HasChangesetMapping(long csetId)
        {
            return mChangesetStorage.HasChangesetMapping(csetId);
        }

        public List<long> GetAllChangesetIdsMapped()
        {
            return mChangesetStorage.GetAllChangesetIdsMapped();
        }

        public string GetStorageFolder()
        {
            return mRepStorageFolder;
        }

        public string GetObjectsFolder()
        {
            // Created on first request, inside the repository folder.
            string objectsFolder = Path.Combine(mRepStorageFolder, OBJECTS_FOLDER);
            if (!Directory.Exists(objectsFolder))
                Directory.CreateDirectory(objectsFolder);

            return objectsFolder;
        }

        public void Close()
        {
            // Only changeset mappings are buffered here, since extended commit lines are appended
            // when saved.
            mChangesetStorage.Flush();
        }

        SyncStorage(string type, string organization, Guid repGuid, int csetsWriteBlock)
        {
            // GetRepositoryStorageFolder creates the folder when it is missing, so both storages
            // can open files in it.
            mRepStorageFolder = SyncStorageFolder.GetRepositoryStorageFolder(
                type, organization, repGuid);

            mChangesetStorage = new ChangesetStorage(mRepStorageFolder, csetsWriteBlock);
            mReferenceStorage = new ReferenceStorage(mRepStorageFolder);
        }

        void SaveExtendedGitCommitInfo(long csetId, GitCommit commit)
        {
            GitCommit.UserInfo author = commit.AuthorInfo;
            // A commit with no committer is stored with the author in both places. With no author
            // nothing is written, and ReadExtendedGitCommitInfo then leaves the commit unchanged.
            GitCommit.UserInfo committer = commit.CommitterInfo ?? author;

            if (author == null)
                return;

            string[] fields = new string[] {
                csetId.ToString(),
                author.Name, author.Email, FormatTimestamp(author.Timestamp),
                committer.Name, committer.Email, FormatTimestamp(committer.Timestamp) };

            // Appending before the cache is loaded is fine: a first load reads the file with this
            // line already in it, and the next line just sets the same fields again.
            File.AppendAllText(
                Path.Combine(mRepStorageFolder, EXTENDED_COMMIT_INFO_FILE),
                string.Join(EXTENDED_INFO_SEPARATOR, fields) + Environment.NewLine);

            GetExtendedCommitInfo()[csetId] = fields;
        }

        Dictionary<long, string[]> GetExtendedCommitInfo()
        {
            if (mExtendedCommitInfo != null)
                return mExtendedCommitInfo;

            mExtendedCommitInfo = new Dictionary<long, string[]>();

            string file = Path.Combine(mRepStorageFolder, EXTENDED_COMMIT_INFO_FILE);
            if (!File.Exists(file))
                return mExtendedCommitInfo;

            // A changeset pulled again keeps the last line written for it.
            foreach (string line in File.ReadAllLines(file))
            {
                string[] fields = line.Split(EXTENDED_INFO_SEPARATOR);
                long csetId;

                // A line needs exactly seven fields and a numeric id. Anything else, such as an
                // empty line, stops the load with a FormatException naming the file and the line.
                if (fields.Length != 7 || !long.TryParse(fields[0], out csetId))
                    throw WrongFormatExceptionBuilder.BuildException(EXTENDED_COMMIT_INFO_FILE, line);

                mExtendedCommitInfo[csetId] = fields;
            }

            return mExtendedCommitInfo;
        }

        static string FormatTimestamp(DateTimeOffset timestamp)
        {
            // The round-trip "o" format keeps the UTC offset and full precision, so ParseTimestamp
            // gives back the same instant and offset.
            return timestamp.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        }

        static DateTimeOffset ParseTimestamp(string timestamp)
        {
            return DateTimeOffset.Parse(
                timestamp,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind);
        }

        void LoadMappings()
        {
            // Both storages must be loaded before lookups. The extended info is not loaded here
            // but on first use.
            mChangesetStorage.Initialize();
            mReferenceStorage.Initialize();
        }

        readonly string mRepStorageFolder;

        readonly ChangesetStorage mChangesetStorage;
        readonly ReferenceStorage mReferenceStorage;

        /// <summary>
        /// Null until GetExtendedCommitInfo first reads the file.
        /// </summary>
        Dictionary<long, string[]> mExtendedCommitInfo;

        const string OBJECTS_FOLDER = "objects";
        const string EXTENDED_COMMIT_INFO_FILE = "extended.commit.info.conf";
        const char EXTENDED_INFO_SEPARATOR = '\t';
    }
}
