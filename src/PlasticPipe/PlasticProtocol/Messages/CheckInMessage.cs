/*
 * Carries a check-in request. On the wire come a version byte, the maximum response version from
 * version 2, the repository id, the branch id, the root revision id, the check-in source and, from
 * version 1, an options byte. Version 0 cannot carry options, so the SkipCheckMergeNeeded flag is
 * encoded as a marker pending merge link that is appended on write and stripped on read. The
 * static helpers that build, detect and remove that marker, and that test option flags, are also
 * used by CheckInChangedTreeMessage. Changing the marker therefore changes both messages.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class CheckInMessage : INetworkMessage
    {
        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long BranchId;
        internal long RootRevId;
        internal CheckinSource CiSource;
        internal CheckinOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(BranchId);
            writer.WriteInt64(RootRevId);

            // Hack to have compatibility with the client.
            // skipMergeNeededCheck is encoded inside pendingMerges at the end of the list.
            // This avoids changing the checkinsource serializer.
            bool restoreMergeLinks = false;
            SerializedPendingMergeLinks originalMergeLinks = null;
            if (Version == 0 && IsFlagSet(Options, CheckinOptions.SkipCheckMergeNeeded))
            {
                // This replaces the list on the caller's CiSource only while the check-in source
                // is written; the original list is put back afterwards.
                originalMergeLinks = CiSource.pendingMergeLinks;
                restoreMergeLinks = true;
                CiSource.pendingMergeLinks = AppendSkipMergeNeededCheckHackMergeLink(CiSource.pendingMergeLinks);
            }

            try
            {
                ItemHandlerMessagesSerialization.Checkin.SerializeCheckinSource(CiSource, writer);
            }
            finally
            {
                if (restoreMergeLinks)
                    CiSource.pendingMergeLinks = originalMergeLinks;
            }

            // versions 1 and 2 have the CheckinOptions in other place
            if (Version == 0)
                return;

            // Versions 1 and 2 write every option bit, while version 0 is limited to the single
            // flag carried by the marker.
            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            RootRevId = reader.ReadInt64();

            CiSource = ItemHandlerMessagesSerialization.Checkin.DeserializeCheckinSource(reader);

            // versions 1 and 2 have the CheckinOptions in other place
            if (Version > 0)
            {
                // Returning here skips the marker check. A version 1 or 2 message keeps whatever
                // links it carried, even a trailing link shaped like the marker.
                Options = (CheckinOptions)reader.ReadByte();
                return;
            }

            // For version 0 with no trailing marker, Options is left unassigned.
            if (!IsSkipMergeNeededCheckSet(CiSource.pendingMergeLinks))
                return;

            CiSource.pendingMergeLinks = RemoveSkipMergeNeededCheckHackMergeLink(CiSource.pendingMergeLinks.Data);
            Options = CheckinOptions.SkipCheckMergeNeeded;
        }

        /// <summary>
        /// Returns true only when the last link is the marker: merge type
        /// IntervalCherrypickSubtractive, with source and base changeset ids both -2. A null
        /// holder, a null array or an empty array gives false. Only the last position is checked,
        /// which matches where AppendSkipMergeNeededCheckHackMergeLink puts the marker.
        /// </summary>
        internal static bool IsSkipMergeNeededCheckSet(SerializedPendingMergeLinks mergeLinks)
        {
            if (mergeLinks == null || mergeLinks.Data == null || mergeLinks.Data.Length == 0)
                return false;

            PendingMergeLink hackLink = mergeLinks.Data[mergeLinks.Data.Length - 1];

            return hackLink.MergeType == MergeType.IntervalCherrypickSubtractive
                && hackLink.SourceChangesetId == -2L
                && hackLink.BaseChangesetId == -2L;
        }

        /// <summary>
        /// Returns a new holder and leaves current unchanged. For a null or empty list the result
        /// holds just the marker; for links [A, B] it holds [A, B, marker]. Callers swap it into
        /// CiSource only while writing and restore the original afterwards.
        /// </summary>
        internal static SerializedPendingMergeLinks
            AppendSkipMergeNeededCheckHackMergeLink(SerializedPendingMergeLinks current)
        {
            PendingMergeLink hackLink = new PendingMergeLink(-2, -2, MergeType.IntervalCherrypickSubtractive);

            if (current == null || current.Data == null || current.Data.Length == 0)
            {
                return new SerializedPendingMergeLinks(new PendingMergeLink[] {
                    hackLink });
            }

            List<PendingMergeLink> pendingMergeLinks = new List<PendingMergeLink>(current.Data);
            pendingMergeLinks.Add(hackLink);

            return new SerializedPendingMergeLinks(pendingMergeLinks.ToArray());
        }

        /// <summary>
        /// Copies all but the last element into a new array, so [A, B, marker] becomes [A, B]. It
        /// expects a non-empty array, and both callers reach it only after
        /// IsSkipMergeNeededCheckSet returned true, which rules out null and empty input.
        /// </summary>
        internal static SerializedPendingMergeLinks
            RemoveSkipMergeNeededCheckHackMergeLink(PendingMergeLink[] current)
        {
            PendingMergeLink[] mergeLinks = new PendingMergeLink[current.Length - 1];

            Array.Copy(current, mergeLinks, mergeLinks.Length);

            return new SerializedPendingMergeLinks(mergeLinks);
        }

        /// <summary>
        /// Returns true only when every bit of flag is present in options. A flag combined with
        /// other options still counts as set.
        /// </summary>
        internal static bool IsFlagSet(CheckinOptions options, CheckinOptions flag)
        {
            return (options & flag) == flag;
        }
    }
}
