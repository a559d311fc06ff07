/*
 * Sends a request to archive revision segments of one repository to a volume. Serialize writes the
 * fields in a fixed order: version, repository id, a count-prefixed segment list, the volume GUID,
 * a comment and a base file name. Nothing on the wire marks where one field ends and the next
 * begins, so Deserialize must read the same fields in the same order. A new field must therefore
 * go at the same position in both methods. Deserialize reads the version through MethodVersion's
 * zero-version check.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ArchiveDataMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // The count prefix tells Deserialize how many segments follow. An empty array writes 0
            // and reads back as an empty array, not null.
            writer.WriteInt32(Segments.Length);
            for (int i = 0; i < Segments.Length; i++)
            {
                SerializeArchiveSegment(Segments[i], writer);
            }

            SerializedObjectManager.SerializeGUID(Volume, writer);
            // A null comment goes out as an empty string, so after a round trip Comment is empty,
            // never null.
            if (Comment == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(Comment);

            writer.WriteString(BaseFileName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int lSegments = reader.ReadInt32();

            // A negative count can only come from bad data. It stops the read with
            // InvalidDataException instead of giving zero segments and reading on.
            if (lSegments < 0)
                throw new InvalidDataException(
                    "Invalid number of archive segments: " + lSegments);

            List<ArchiveSegment> segments = new List<ArchiveSegment>();

            for (int i = 0; i < lSegments; i++)
            {
                segments.Add(DeserializeArchiveSegment(reader));
            }

            Segments = segments.ToArray();

            Volume = SerializedObjectManager.DeserializeGUID(reader);

            Comment = reader.ReadString();
            BaseFileName = reader.ReadString();
        }

        /// <summary>
        /// Writes an Int64 revision id, a UInt64 segment number and a bool, in the same order
        /// DeserializeArchiveSegment reads them back.
        /// </summary>
        private static void SerializeArchiveSegment(
            ArchiveSegment segment, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(segment.RevId);
            writer.WriteUInt64(segment.Segment);
            writer.WriteBool(segment.bLast);
        }

        private static ArchiveSegment DeserializeArchiveSegment(
            PlasticBinaryReader reader)
        {
            return new ArchiveSegment()
            {
                RevId = reader.ReadInt64(),
                Segment = reader.ReadUInt64(),
                bLast = reader.ReadBoolean()
            };
        }

        internal byte Version;
        internal RepId RepId;
        internal ArchiveSegment[] Segments;
        internal Guid Volume;
        internal string Comment;
        internal string BaseFileName;
    }
}
