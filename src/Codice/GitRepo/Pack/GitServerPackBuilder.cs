/*
 * Streams a git pack for a list of changesets, in list order. Each changeset is turned into its
 * mapped commit sha, and that commit plus the object ids recorded for it are added to one
 * GitPackBuilder writing to the destination. A sync phase reports progress throughout.
 */
using System.Collections.Generic;
using System.IO;

using LibGit2Sharp;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.GitRepo.Pack
{
    /// <summary>
    /// Writes the pack a git client fetches: for each changeset, in the order given, its commit
    /// and the objects stored for that commit in the "commit-objects-index" (see
    /// CommitObjectsStorage), read from the objects folder of the repository's sync storage.
    /// </summary>
    internal static class GitServerPackBuilder
    {
        internal static void PackChangesets(
            ChangesetList changesetList,
            Stream destination,
            ReadonlySyncStorage readonlyStorage,
            StatusContainer status)
        {
            string objectsFolder = readonlyStorage.GetObjectsFolder();
            // The commit objects index is opened from the parent folder of the objects folder.
            CommitObjectsStorage commitObjectsStorage = new CommitObjectsStorage(
                Path.GetDirectoryName(objectsFolder));

            SyncPhase phase = new SyncPhase(
                PhaseIdentifier.Exporting, changesetList.GetChangesetCount());
            status.Push(phase);

            GitPackBuilder packBuilder = new GitPackBuilder(destination, objectsFolder);
            // Headers go out before any object, and Flush ends the pack after the loop, so this
            // order must be kept.
            packBuilder.WriteHeaders();

            int current = 0;
            while (changesetList.HasMoreChangeset())
            {
                ChangesetInfo changeset = changesetList.NextChangeset();
                // The counter moves before the mapping check, so skipped changesets still advance
                // the progress; the third changeset read reports 3 either way.
                current++;

                phase.CurrentItemName = changeset.ChangesetId.ToString();
                phase.SetCurrentStatus(current);

                string commitSha = readonlyStorage.GetChangesetMapping(changeset.ChangesetId);
                if (ForeignRevision.IsNullOrEmpty(commitSha))
                {
                    mLog.DebugFormat("Changeset {0} has no commit mapped: not packed",
                        changeset.ChangesetId);
                    continue;
                }

                packBuilder.Add(commitSha);

                foreach (ObjectId objectId in commitObjectsStorage.ReadCommitObjects(commitSha))
                    packBuilder.Add(objectId.Sha);
            }

            packBuilder.Flush();
            phase.SetAsCompleted();
        }

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}
