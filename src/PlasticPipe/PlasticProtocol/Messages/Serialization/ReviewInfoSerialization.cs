/*
 * Converts a ReviewInfo to and from a PlasticBinaryWriter/PlasticBinaryReader stream whose layout
 * is chosen by a set of bit flags. Serialize and Deserialize walk the same sequence:
 * repository-object header, title, optional assignee fields, status, target, timestamps, then
 * optional reviewers, stats and merge-request fields. The Options value and the SEID cache must
 * match on both sides, because the stream does not record which flags were used. The dictionary
 * cache on the writing side maps SEIDs to Int16 indexes, and the array cache on the reading side
 * maps those indexes back.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class ReviewInfoSerialization
    {
        /// <summary>
        /// Each member is a distinct power of two, so members combine with |. Each flag adds,
        /// removes or widens fields, so a reader using different flags from the writer will misread
        /// every field after the first difference.
        /// </summary>
        [Flags]
        public enum Options
        {
            None = 0,
            UseLegacyRepObjectFieldsSerialization = 1,
            SkipRepIdSerialization = 2,
            SerializeFIdAssignee = 4,
            SerializeAssignee = 8,
            UseInt32ForTargetType = 16,
            SerializeReviewers = 32,
            SerializeStats = 64,
            UseSeidsCache = 128,
            SerializeMergeRequestFields = 256
        }

        /// <summary>
        /// Preset combinations for each message family; this one has the same bits that
        /// SerializeForReplicationPackage and DeserializeForReplicationPackage pass literally.
        /// </summary>
        public const Options REPLICATION_PACKAGE_OPTIONS = Options.UseLegacyRepObjectFieldsSerialization
                                                           | Options.SkipRepIdSerialization
                                                           | Options.SerializeFIdAssignee;

        public const Options QUERY_SERIALIZATION_V0_AND_V1 = Options.UseLegacyRepObjectFieldsSerialization
                                                             | Options.SerializeAssignee
                                                             | Options.UseSeidsCache;

        public const Options QUERY_SERIALIZATION_V2 = Options.SerializeReviewers
                                                      | Options.SerializeStats
                                                      | Options.UseSeidsCache;

        /// <summary>
        /// Same bits as QUERY_SERIALIZATION_V2 plus SerializeMergeRequestFields, so each record
        /// gains one byte and one Int64 at its end.
        /// </summary>
        public const Options QUERY_SERIALIZATION_V3 = Options.SerializeReviewers
                                                      | Options.SerializeStats
                                                      | Options.UseSeidsCache
                                                      | Options.SerializeMergeRequestFields;

        public const Options REVIEWHANDLER_MESSAGES_V0 = Options.SerializeFIdAssignee
                                                      | Options.SerializeAssignee
                                                      | Options.UseInt32ForTargetType;

        /// <summary>
        /// REVIEWHANDLER_MESSAGES_V1 and V2 hold the same bits as QUERY_SERIALIZATION_V2 and V3.
        /// </summary>
        public const Options REVIEWHANDLER_MESSAGES_V1 = Options.SerializeReviewers
                                                        | Options.SerializeStats
                                                        | Options.UseSeidsCache;

        public const Options REVIEWHANDLER_MESSAGES_V2 = Options.SerializeReviewers
                                                         | Options.SerializeStats
                                                         | Options.UseSeidsCache
                                                         | Options.SerializeMergeRequestFields;

        /// <summary>
        /// Same bits as REVIEWHANDLER_MESSAGES_V0: 4 | 8 | 16 = 28.
        /// </summary>
        public const Options SECURITY_HANDLER_MESSAGES_OPTIONS = Options.SerializeFIdAssignee
                                                                | Options.SerializeAssignee
                                                                | Options.UseInt32ForTargetType;

        public static void SerializeForReplicationPackage(
            ReviewInfo reviewInfo,
            PlasticBinaryWriter writer)
        {
            // The cache is null and UseSeidsCache is not set, so any SEIDs written by the header
            // are written in full.
            Serialize(
                reviewInfo,
                writer,
                Options.UseLegacyRepObjectFieldsSerialization |
                Options.SkipRepIdSerialization |
                Options.SerializeFIdAssignee,
                null);
        }

        public static ReviewInfo DeserializeForReplicationPackage(PlasticBinaryReader reader)
        {
            return Deserialize(
                reader,
                Options.UseLegacyRepObjectFieldsSerialization |
                Options.SkipRepIdSerialization |
                Options.SerializeFIdAssignee,
                null);
        }

        /// <summary>
        /// A null reviewInfo still writes the header and nothing more. Deserialize recognises such
        /// a record by an Id of -5 and returns null.
        /// </summary>
        public static void Serialize(
            ReviewInfo reviewInfo,
            PlasticBinaryWriter writer,
            Options options,
            Dictionary<SEID, short> seidIndexCache)
        {
            SerializeRepObjectInfoFields(reviewInfo, writer, options, seidIndexCache);

            if (reviewInfo == null)
                return;

            writer.WriteString(reviewInfo.Title);

            // The assignee uses the cache only when UseSeidsCache is set, even if a dictionary was
            // passed.
            if (HasFlag(options, Options.SerializeAssignee))
            {
                SerializeAssignee(
                    reviewInfo.Assignee,
                    writer,
                    HasFlag(options, Options.UseSeidsCache) ? seidIndexCache : null);
            }

            if (HasFlag(options, Options.SerializeFIdAssignee))
                writer.WriteInt64(reviewInfo.FIdAssignee);

            writer.WriteInt32(reviewInfo.StatusId);
            writer.WriteInt64(reviewInfo.TargetId);
            // Takes 4 bytes with UseInt32ForTargetType, otherwise 2.
            SerializeTargetType(reviewInfo.TargetType, writer, options);
            // Ticks are written as an unsigned 8-byte value; Deserialize reads the same 8 bytes as
            // Int64.
            writer.WriteUInt64((ulong)reviewInfo.UtcModifiedTimeStamp.Ticks);
            writer.WriteUInt64(reviewInfo.mDateClosed);

            // Unlike the assignee, reviewers use seidIndexCache whenever it is non-null, without
            // checking UseSeidsCache.
            if (HasFlag(options, Options.SerializeReviewers))
                SerializeReviewers(reviewInfo.Reviewers, writer, seidIndexCache);

            // Four Int32 counters; Deserialize reads them in this exact order.
            if (HasFlag(options, Options.SerializeStats))
            {
                writer.WriteInt32(reviewInfo.CommentsCount);
                writer.WriteInt32(reviewInfo.UserCommentsCount);
                writer.WriteInt32(reviewInfo.UnresolvedChangesCount);
                writer.WriteInt32(reviewInfo.UnansweredQuestionsCount);
            }

            if (HasFlag(options, Options.SerializeMergeRequestFields))
            {
                // The status is narrowed to one byte, so its values must fit in 0–255 to
                // round-trip.
                writer.WriteByte((byte)reviewInfo.MergeRequestStatus);
                writer.WriteInt64(reviewInfo.MergeDestinationBranchId);
            }
        }

        /// <summary>
        /// seidIndexCache is indexed by the Int16 values that the writer's dictionary produced.
        /// Pass null when the writer used no cache.
        /// </summary>
        public static ReviewInfo Deserialize(
            PlasticBinaryReader reader,
            Options options,
            SEID[] seidIndexCache)
        {
            ReviewInfo reviewInfo = new ReviewInfo();

            DeserializeRepObjectInfoFields(reader, options, reviewInfo);

            // -5 is the marker for a null review; no further fields are read for it.
            if (reviewInfo.Id == -5)
                return null;

            reviewInfo.Title = reader.ReadString();

            if (HasFlag(options, Options.SerializeAssignee))
                reviewInfo.SetLegacyAssignee(DeserializeAssignee(reader, options));

            if (HasFlag(options, Options.SerializeFIdAssignee))
                reviewInfo.FIdAssignee = reader.ReadInt64();

            reviewInfo.StatusId = reader.ReadInt32();
            reviewInfo.TargetId = reader.ReadInt64();
            reviewInfo.TargetType = (ObjectType)DeserializeTargetType(reader, options);
            // new DateTime(long) throws ArgumentOutOfRangeException for ticks outside its range,
            // so a misaligned stream can fail here.
            reviewInfo.UtcModifiedTimeStamp = new DateTime(reader.ReadInt64());
            reviewInfo.mDateClosed = (ulong)reader.ReadInt64();

            if (HasFlag(options, Options.SerializeReviewers))
                reviewInfo.Reviewers = DeserializeReviewers(reader, seidIndexCache);

            if (HasFlag(options, Options.SerializeStats))
            {
                reviewInfo.CommentsCount = reader.ReadInt32();
                reviewInfo.UserCommentsCount = reader.ReadInt32();
                reviewInfo.UnresolvedChangesCount = reader.ReadInt32();
                reviewInfo.UnansweredQuestionsCount = reader.ReadInt32();
            }

            if (HasFlag(options, Options.SerializeMergeRequestFields))
            {
                reviewInfo.MergeRequestStatus = (MergeRequestStatus)reader.ReadByte();
                reviewInfo.MergeDestinationBranchId = reader.ReadInt64();
            }

            return reviewInfo;
        }

        /// <summary>
        /// Serializes with the legacy code a new set of fields to the mantain backwards compatibility
        /// </summary>
        static void SerializeRepObjectInfoFields(
            ReviewInfo reviewInfo,
            PlasticBinaryWriter writer,
            Options options,
            Dictionary<SEID, short> seidIndexCache)
        {
            // The legacy path writes the header through SerializedObjectManager. It uses the SEID
            // cache only under UseSeidsCache, and it includes the repository id unless
            // SkipRepIdSerialization is set.
            if (HasFlag(options, Options.UseLegacyRepObjectFieldsSerialization))
            {
                SerializedObjectManager.SerializeRepObjectInfo(
                    reviewInfo,
                    SerializedObjectManager.GetTimeStamp(reviewInfo),
                    writer,
                    HasFlag(options, Options.UseSeidsCache) ? seidIndexCache : null,
                    !HasFlag(options, Options.SkipRepIdSerialization));
                return;
            }

            // Without the legacy flag, neither the cache nor SkipRepIdSerialization affects the
            // header.
            ObjectSerialization.SerializeRepObjectInfoFields(
                reviewInfo,
                writer);
        }

        static void DeserializeRepObjectInfoFields(
            PlasticBinaryReader reader,
            Options options,
            ReviewInfo reviewInfo)
        {
            if (HasFlag(options, Options.UseLegacyRepObjectFieldsSerialization))
            {
                // The reader gets only a boolean for the cache flag, not the array that
                // Deserialize received.
                SerializedObjectManager.DeserializeRepObjectInfo(
                    reviewInfo,
                    reader,
                    HasFlag(options, Options.UseSeidsCache),
                    !HasFlag(options, Options.SkipRepIdSerialization));
                return;
            }

            ObjectSerialization.DeserializeRepObjectInfoFields(
                reviewInfo,
                reader);
        }

        static void SerializeAssignee(
            SEID assignee,
            PlasticBinaryWriter writer,
            Dictionary<SEID, short> seidIndexCache)
        {
            // With no cache, the full SEID goes into the stream.
            if (seidIndexCache == null)
            {
                SerializedSecurityObjectManager.SerializeSEID(assignee, writer);
                return;
            }

            // With a cache, only a two-byte index is written; the same SEID always maps to the
            // same index within one cache.
            writer.WriteInt16(SerializeSeids.GetOrAddSeidIndexFromCache(
                assignee, seidIndexCache));
        }

        static SEID DeserializeAssignee(
            PlasticBinaryReader reader,
            Options options)
        {
            // The choice here depends on the flag alone, matching SerializeAssignee, which gets a
            // cache only when UseSeidsCache is set.
            if (!HasFlag(options, Options.UseSeidsCache))
                return SerializedSecurityObjectManager.DeserializeSEID(reader);

            // The index is not looked up; the SEID is built from its decimal text, so index 3
            // gives a SEID made from "3".
            return new SEID(reader.ReadInt16().ToString(), false);
        }

        static void SerializeReviewers(
            List<CodeReviewerInfo> reviewers,
            PlasticBinaryWriter writer,
            Dictionary<SEID, short> seidIndexCache)
        {
            if (reviewers == null)
            {
                // -1 marks a null list, so a null list and an empty list (count 0) stay distinct
                // after a round trip.
                writer.WriteInt32(-1);
                return;
            }

            // Each reviewer is written as a SEID (full, or a two-byte index) followed by a
            // one-byte status.
            writer.WriteInt32(reviewers.Count);

            foreach (CodeReviewerInfo codeReviewerInfo in reviewers)
            {
                if (seidIndexCache == null)
                {
                    SerializedSecurityObjectManager.SerializeSEID(
                        codeReviewerInfo.Reviewer, writer);
                }
                else
                {
                    writer.WriteInt16(SerializeSeids.GetOrAddSeidIndexFromCache(
                        codeReviewerInfo.Reviewer, seidIndexCache));
                }

                writer.WriteByte((byte)codeReviewerInfo.Status);
            }
        }

        static List<CodeReviewerInfo> DeserializeReviewers(
            PlasticBinaryReader reader,
            SEID[] seidIndexCache)
        {
            int reviewersCount = reader.ReadInt32();

            // reviwersCount is -1 when null
            if (reviewersCount == -1)
                return null;

            // Any negative count other than -1 means the stream is corrupt or misaligned, so
            // reading stops with an exception instead of returning a wrong list.
            if (reviewersCount < 0)
                throw new InvalidDataException(
                    "Invalid reviewers count: " + reviewersCount);

            List<CodeReviewerInfo> reviewers = new List<CodeReviewerInfo>();

            for (int i = 0; i < reviewersCount; i++)
            {
                CodeReviewerInfo codeReviewerInfo = new CodeReviewerInfo();

                // Must match the writer: a null array here requires that the writer also passed a
                // null dictionary.
                if (seidIndexCache == null)
                {
                    codeReviewerInfo.Reviewer =
                        SerializedSecurityObjectManager.DeserializeSEID(reader);
                }
                else
                {
                    codeReviewerInfo.Reviewer = SerializeSeids.DeserializeSeidFromIndex(
                        seidIndexCache, reader);
                }

                // Byte cast mirrors the writer's narrowing of CodeReviewStatus.
                codeReviewerInfo.Status = (CodeReviewStatus)reader.ReadByte();

                reviewers.Add(codeReviewerInfo);
            }
            return reviewers;
        }

        static void SerializeTargetType(
            ObjectType targetType,
            PlasticBinaryWriter writer,
            Options options)
        {
            // Both sides must agree on this flag: 4 bytes with it, 2 without.
            if (HasFlag(options, Options.UseInt32ForTargetType))
            {
                writer.WriteInt32((int)targetType);
                return;
            }

            // The cast to short keeps only the low 16 bits of the enum value.
            writer.WriteInt16((short)targetType);
        }

        static int DeserializeTargetType(
            PlasticBinaryReader reader,
            Options options)
        {
            if (HasFlag(options, Options.UseInt32ForTargetType))
                return reader.ReadInt32();

            // The Int16 is sign-extended to int before the caller casts it to ObjectType.
            return reader.ReadInt16();
        }

        /// <summary>
        /// True only when every bit of flag is set. For example, QUERY_SERIALIZATION_V2 is 224, and
        /// 224 &amp; SerializeStats (64) = 64, so the result is true. Passing None always returns
        /// true.
        /// </summary>
        static bool HasFlag(Options options, Options flag)
        {
            return (options & flag) == flag;
        }
    }
}
