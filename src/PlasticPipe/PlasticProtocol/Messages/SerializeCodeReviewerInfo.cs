/*
 * Encodes code reviewer records, alone or as a count-prefixed list, as a reviewer SEID followed by
 * one status byte; the response messages use the single form. A null record is written as a null
 * SEID with Pending status and decoded back to null.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    internal static class SerializeCodeReviewerInfo
    {
        internal static void SerializeList(
            List<CodeReviewerInfo> reviewers, PlasticBinaryWriter writer)
        {
            // A null list is written as count 0, and DeserializeList turns count 0 into an empty
            // list, so null lists come back as empty ones.
            if (reviewers == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(reviewers.Count);

            foreach (CodeReviewerInfo reviewerInfo in reviewers)
                SerializeSingle(reviewerInfo, writer);
        }

        internal static List<CodeReviewerInfo> DeserializeList(PlasticBinaryReader reader)
        {
            int length = reader.ReadInt32();

            List<CodeReviewerInfo> reviewers =
                new List<CodeReviewerInfo>();

            if (length == 0)
                return reviewers;

            for (int i = 0; i < length; i++)
                reviewers.Add(DeserializeSingle(reader));

            return reviewers;
        }

        internal static void SerializeSingle(
            CodeReviewerInfo reviewer, PlasticBinaryWriter writer)
        {
            // Null entries inside a list take this path too, so they come back as null list
            // elements.
            if (reviewer == null)
            {
                SerializedSecurityObjectManager.SerializeSEID(null, writer);
                writer.WriteByte((byte)CodeReviewStatus.Pending);
                return;
            }

            SerializedSecurityObjectManager.SerializeSEID(
                reviewer.Reviewer, writer);

            writer.WriteByte((byte)reviewer.Status);
        }

        internal static CodeReviewerInfo DeserializeSingle(PlasticBinaryReader reader)
        {
            var reviewerInfo = new CodeReviewerInfo();

            reviewerInfo.Reviewer = SerializedSecurityObjectManager.DeserializeSEID(reader);
            reviewerInfo.Status = (CodeReviewStatus)reader.ReadByte();

            // Any record with no reviewer and Pending status cannot be told apart from the null
            // marker, so it also decodes to null.
            if (reviewerInfo.Reviewer == null &&
                reviewerInfo.Status == CodeReviewStatus.Pending)
                return null;

            return reviewerInfo;
        }
    }
}
