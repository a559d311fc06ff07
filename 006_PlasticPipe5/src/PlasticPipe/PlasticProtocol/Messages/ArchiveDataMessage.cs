/*
 * Moves a request to archive revision segments, made up of a repository id, a segment list, a
 * volume GUID, a comment and a base file name. Serialize writes the Version value first and then
 * each field in a fixed order. Deserialize reads them back in exactly that order and overwrites
 * Version with the value received.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ArchiveDataMessage : INetworkMessage
    {
        public long RepId;
        public ArchiveSegment[] Segments;
        public System.Guid Volume;
        public string Comment;
        public string BaseFileName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The segment count goes out as a 32-bit int ahead of the entries so Deserialize knows
            // how many to read. Segments must be non-null here, and an empty array writes a count
            // of 0 and no entries.
            writer.WriteInt(Segments.Length);
            for (int ix = 0; ix < Segments.Length; ix++)
            {
                SerializeArchiveSegment(Segments[ix], writer);
            }
            SerializedObjectManager.SerializeGUID(Volume, writer);
            // A null Comment is sent as an empty string, so after Deserialize the receiver sees ""
            // rather than null.
            if (Comment == null)
            {
                writer.WriteString(string.Empty);
            }
            else
            {
                writer.WriteString(Comment);
            }
            writer.WriteString(BaseFileName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int num = reader.ReadInt32();
            List<ArchiveSegment> segments = new List<ArchiveSegment>();
            for (int i = 0; i < num; i++)
            {
                segments.Add(DeserializeArchiveSegment(reader));
            }
            Segments = segments.ToArray();
            Volume = SerializedObjectManager.DeserializeGUID(reader);
            Comment = reader.ReadString();
            BaseFileName = reader.ReadString();
        }

        /// <summary>
        /// Each segment is written as RevId, Segment and then bLast, and DeserializeArchiveSegment
        /// reads them in that same order, so these two methods must change together.
        /// </summary>
        private static void SerializeArchiveSegment(ArchiveSegment segment, PlasticBinaryWriter writer)
        {
            writer.WriteLong(segment.RevId);
            writer.WriteUlong(segment.Segment);
            writer.WriteBool(segment.bLast);
        }

        private static ArchiveSegment DeserializeArchiveSegment(PlasticBinaryReader reader)
        {
            return new ArchiveSegment
            {
                RevId = reader.ReadInt64(),
                Segment = reader.ReadUInt64(),
                bLast = reader.ReadBoolean()
            };
        }

        public byte Version = 0;
    }
}
