/*
 * Applies Git tags as Plastic markers on changesets that are already imported. Each tag's target
 * is the extended info's target SHA when the puller returns extended info, and the tag's own
 * revision otherwise. That target is looked up in the sync storage, and tags whose target has no
 * changeset are warned about and skipped. A marker with the same name that already exists is moved
 * to the changeset; otherwise a new marker is created and its tag mapping saved.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    public static class GitTagPuller
    {
        public static void PullTags(
            SyncStorage storage,
            IList<ForeignReference> tags,
            GitPuller puller,
            IPlasticOperations plasticOperations)
        {
            if (tags.Count == 0)
                return;

            foreach (ForeignReference tag in tags)
            {
                PullTag(storage, tag, puller, plasticOperations);
            }
        }

        /// <summary>
        /// Moving an existing marker returns early, so no new tag mapping is saved in that case.
        /// </summary>
        static void PullTag(
            SyncStorage storage,
            ForeignReference tag,
            GitPuller puller,
            IPlasticOperations plasticOperations)
        {
            GitTagExtendedInfo tagExtendedInfo = puller.GetTagExtendedInfo(tag.Revision);

            long csetId = storage.GetChangesetMapping(
                tagExtendedInfo == null ? tag.Revision : tagExtendedInfo.TargetSha);

            if (csetId == -1L)
            {
                mLog.WarnFormat(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.BisyncTagCannotBeApplied),
                    tag.Name, tag.Revision);

                return;
            }

            MarkerInfo existingMarker = plasticOperations.GetMarker(tag.Name);

            if (existingMarker != null)
            {
                plasticOperations.MarkChangeset(existingMarker.Id, csetId);
                return;
            }

            MarkerInfo marker  = CreateMarker(tag, tagExtendedInfo, csetId, plasticOperations);

            storage.SaveTagMapping(marker.Id, tag.Name, marker.Changeset);
        }

        /// <summary>
        /// Without extended info the marker gets only a name and a changeset. Otherwise the comment
        /// is passed through ImportComment, and the timestamp is cast to ulong and passed with the
        /// owner.
        /// </summary>
        static MarkerInfo CreateMarker(
            ForeignReference tag, GitTagExtendedInfo tagExtendedInfo,
            long csetId, IPlasticOperations plasticOperations)
        {
            if (tagExtendedInfo == null)
                return plasticOperations.CreateMarker(tag.Name, csetId);

            return plasticOperations.CreateMarker(
                tag.Name, csetId,
                ImportComment.GetComment(tagExtendedInfo.Comment),
                (ulong)tagExtendedInfo.TimeStamp,
                tagExtendedInfo.Owner);
        }

        /// <summary>
        /// Marker operations used by the tag pull: lookup by name, moving a marker to a changeset,
        /// and creation with or without comment, timestamp and owner.
        /// </summary>
        public interface IPlasticOperations
        {
            MarkerInfo GetMarker(string name);
            void MarkChangeset(long markerId, long csetId);

            MarkerInfo CreateMarker(string name, long csetId);
            MarkerInfo CreateMarker(
                string name, long csetId, string comment,
                ulong timestamp, string owner);
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
