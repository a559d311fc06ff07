/*
 * Defines the wire messages for code reviews: creating, reading, editing and deleting reviews;
 * creating, editing and deleting comments; and responses carrying one review, a reviewer list or a
 * review list. Each Serialize writes its version through MethodVersion and then its fields, in an
 * order the matching Deserialize reads back unchanged. For messages that carry ReviewInfo, the
 * version picks a set of ReviewInfoSerialization options. Those options control which review
 * fields and encodings go on the wire. Both sides compute the options from the version itself, so
 * writer and reader stay in step only when they agree on that value.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateReviewMessage : INetworkMessage
    {
        public byte Version = 2;
        /// <summary>
        /// Written only when Version is 1 or more. A version 0 message has no such byte, and the
        /// reader sets it to 0.
        /// </summary>
        public byte MaxResponseVersion = 2;

        public RepId RepId;
        public ReviewInfo ReviewInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 1)
            {
                writer.WriteByte(MaxResponseVersion);
            }
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // The option set is derived from Version, so changing the default Version also changes
            // which review fields are written.
            ReviewInfoSerialization.Serialize(
                ReviewInfo,
                writer,
                GetOptions(Version),
                null);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Checked against the range 0 to 2 given here. The value read decides whether the
            // MaxResponseVersion byte follows and which options the review is read with.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            MaxResponseVersion = (Version >= 1) ? reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewInfo = ReviewInfoSerialization.Deserialize(reader, GetOptions(Version), null);
        }

        /// <summary>
        /// Maps the version to option flags. Version 0 uses the assignee fields with an Int32
        /// target type; 1 switches to reviewers, stats and the SEID cache; any value above 1 adds
        /// the merge request fields. Example: the default version 2 yields reviewers, stats, cache
        /// and merge request fields.
        /// </summary>
        static ReviewInfoSerialization.Options GetOptions(byte version)
        {
            if (version == 0)
            {
                return ReviewInfoSerialization.Options.SerializeFIdAssignee
                    | ReviewInfoSerialization.Options.SerializeAssignee
                    | ReviewInfoSerialization.Options.UseInt32ForTargetType;
            }

            if (version == 1)
            {
                return ReviewInfoSerialization.Options.SerializeReviewers
                    | ReviewInfoSerialization.Options.SerializeStats
                    | ReviewInfoSerialization.Options.UseSeidsCache;
            }

            return ReviewInfoSerialization.Options.SerializeReviewers
                | ReviewInfoSerialization.Options.SerializeStats
                | ReviewInfoSerialization.Options.UseSeidsCache
                | ReviewInfoSerialization.Options.SerializeMergeRequestFields;
        }
    }

    /// <summary>
    /// The payload is the version, the RepId and the 64-bit review id, read back in the same order.
    /// </summary>
    public class GetReviewMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ReviewId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Has the same layout as GetReviewMessage. Only the class chosen by the reader tells which
    /// operation is meant.
    /// </summary>
    public class DeleteReviewMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ReviewId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Both sides use the fixed version 0 option set whatever Version holds, and the reader checks
    /// for version zero. Edits therefore carry the assignee fields but not reviewers, stats or
    /// merge request fields.
    /// </summary>
    public class EditReviewMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public ReviewInfo EditedReview;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            ReviewInfoSerialization.Serialize(
                EditedReview,
                writer,
                ReviewInfoSerialization.Options.SerializeFIdAssignee
                    | ReviewInfoSerialization.Options.SerializeAssignee
                    | ReviewInfoSerialization.Options.UseInt32ForTargetType,
                null);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            EditedReview = ReviewInfoSerialization.Deserialize(
                reader,
                ReviewInfoSerialization.Options.SerializeFIdAssignee
                    | ReviewInfoSerialization.Options.SerializeAssignee
                    | ReviewInfoSerialization.Options.UseInt32ForTargetType,
                null);
        }
    }

    /// <summary>
    /// The payload is the version and RepId, then one comment in ObjectSerialization's
    /// single-comment format. EditCommentMessage uses the same layout.
    /// </summary>
    public class CreateCommentMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public ReviewCommentInfo CommentInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleReviewCommentInfo(CommentInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CommentInfo = ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
        }
    }

    /// <summary>
    /// The payload is the version and RepId, then the comment id as an Int64.
    /// </summary>
    public class DeleteCommentMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long CommentId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CommentId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CommentId = reader.ReadInt64();
        }
    }

    public class EditCommentMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public ReviewCommentInfo EditedComment;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleReviewCommentInfo(EditedComment, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            EditedComment = ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
        }
    }

    /// <summary>
    /// Unlike CreateReviewMessage, there is no MaxResponseVersion byte here, so the version alone
    /// selects the options.
    /// </summary>
    public class ReviewInfoResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 2, the highest value the reader's range check allows, so a
        /// default-constructed response includes the merge request fields.
        /// </summary>
        public byte Version = 2;
        public ReviewInfo ReviewInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ReviewInfoSerialization.Serialize(
                ReviewInfo,
                writer,
                GetOptions(Version),
                null);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The same 0 to 2 range as CreateReviewMessage. The version read here must be the one
            // the writer used, or the options and field layout would differ.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            ReviewInfo = ReviewInfoSerialization.Deserialize(reader, GetOptions(Version), null);
        }

        /// <summary>
        /// Uses the same version-to-options mapping as CreateReviewMessage.GetOptions.
        /// </summary>
        static ReviewInfoSerialization.Options GetOptions(byte version)
        {
            if (version == 0)
            {
                return ReviewInfoSerialization.Options.SerializeFIdAssignee
                    | ReviewInfoSerialization.Options.SerializeAssignee
                    | ReviewInfoSerialization.Options.UseInt32ForTargetType;
            }

            if (version == 1)
            {
                return ReviewInfoSerialization.Options.SerializeReviewers
                    | ReviewInfoSerialization.Options.SerializeStats
                    | ReviewInfoSerialization.Options.UseSeidsCache;
            }

            return ReviewInfoSerialization.Options.SerializeReviewers
                | ReviewInfoSerialization.Options.SerializeStats
                | ReviewInfoSerialization.Options.UseSeidsCache
                | ReviewInfoSerialization.Options.SerializeMergeRequestFields;
        }
    }

    /// <summary>
    /// The order is RepId, review id, then title. Only the new title is sent, not a full
    /// ReviewInfo.
    /// </summary>
    public class EditReviewTitleMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ReviewId;
        public string Title;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
            writer.WriteString(Title);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
            Title = reader.ReadString();
        }
    }

    public class GetReviewersResponseMessage : INetworkMessage
    {
        public byte Version;
        public System.Collections.Generic.List<CodeReviewerInfo> Reviewers;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The list goes through SerializeCodeReviewerInfo and needs no per-version options,
            // since the reader checks for version zero.
            SerializeCodeReviewerInfo.SerializeList(Reviewers, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // The result of DeserializeList is copied into a new List, so Reviewers is a List that
            // this message owns.
            Reviewers = new System.Collections.Generic.List<CodeReviewerInfo>(
                SerializeCodeReviewerInfo.DeserializeList(reader));
        }
    }

    public class GetReviewsByTypeIdResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 2, the top of the range the reader checks, so merge request fields are
        /// written unless Version is lowered.
        /// </summary>
        public byte Version = 2;
        public System.Collections.Generic.List<ReviewInfo> Reviews;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The whole list shares one option set derived from Version, so every review in it is
            // written with the same fields.
            ReviewInfoListSerialization.Serialize(Reviews, writer, GetOptions(Version));
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            Reviews = ReviewInfoListSerialization.Deserialize(reader, GetOptions(Version));
        }

        /// <summary>
        /// Mirrors the mapping in CreateReviewMessage. Version 0 lists use the assignee fields;
        /// later versions use reviewers, stats and the SEID cache, and above 1 also the merge
        /// request fields.
        /// </summary>
        static ReviewInfoSerialization.Options GetOptions(byte version)
        {
            if (version == 0)
            {
                return ReviewInfoSerialization.Options.SerializeFIdAssignee
                    | ReviewInfoSerialization.Options.SerializeAssignee
                    | ReviewInfoSerialization.Options.UseInt32ForTargetType;
            }

            if (version == 1)
            {
                return ReviewInfoSerialization.Options.SerializeReviewers
                    | ReviewInfoSerialization.Options.SerializeStats
                    | ReviewInfoSerialization.Options.UseSeidsCache;
            }

            return ReviewInfoSerialization.Options.SerializeReviewers
                | ReviewInfoSerialization.Options.SerializeStats
                | ReviewInfoSerialization.Options.UseSeidsCache
                | ReviewInfoSerialization.Options.SerializeMergeRequestFields;
        }
    }
}
