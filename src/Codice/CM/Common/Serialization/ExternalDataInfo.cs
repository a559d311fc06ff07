/*
 * Describes where archived revision data went, stored in place of the data itself. Create or
 * FromByteArray build an instance. ToByteArray writes it as a magic Int32, the 16 volume bytes,
 * comment, base file name, repository id and revision id, and GetFileName derives the bucket file
 * name for each segment. FromByteArray returns null rather than throwing for anything that does
 * not parse, so callers can test arbitrary bytes.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// The descriptor stored in place of revision data that was archived to an external volume or
    /// purged. Purged data carries PURGE_VOLUME as its volume.
    /// </summary>
    public class ExternalDataInfo
    {
        public static readonly Guid PURGE_VOLUME =
            new Guid("00000000-0000-0000-0000-00000000dead");

        public Guid Volume { get { return mVolume; } }
        public string Comment { get { return mComment; } }
        public string BaseFileName { get { return mBaseFileName; } }
        public RepId RepId { get { return mRepId; } }
        public long RevId { get { return mRevId; } }

        public bool IsPurgedData { get { return mVolume == PURGE_VOLUME; } }

        public static ExternalDataInfo Create(
            Guid volume, string comment, string baseFileName, RepId repId, long revId)
        {
            ExternalDataInfo result = new ExternalDataInfo();
            result.mVolume = volume;
            // Nulls become empty strings because BinaryWriter.Write(string) throws on null.
            result.mComment = comment ?? string.Empty;
            result.mBaseFileName = baseFileName ?? string.Empty;
            result.mRepId = repId;
            result.mRevId = revId;
            return result;
        }

        /// <summary>
        /// One bucket file per segment: "base.rep.rev.segment".
        /// </summary>
        public string GetFileName(ulong segment)
        {
            // Example: base "arch", repository 7, revision 120, segment 2 gives "arch.7.120.2";
            // the module id is not part of the name.
            return string.Format("{0}.{1}.{2}.{3}",
                mBaseFileName, mRepId.Id, mRevId, segment);
        }

        public byte[] ToByteArray()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(MAGIC);
                writer.Write(mVolume.ToByteArray());
                writer.Write(mComment);
                writer.Write(mBaseFileName);
                // Only the repository id is stored, so a descriptor read back has module id zero.
                writer.Write(mRepId.Id);
                writer.Write(mRevId);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns null when the bytes do not hold a descriptor.
        /// </summary>
        public static ExternalDataInfo FromByteArray(byte[] data)
        {
            if (data == null)
                return null;

            // Uses the whole array; the private overload also takes a size for buffers longer than
            // their content.
            return FromByteArray(data, data.Length);
        }

        public static bool IsPurgedExternalData(byte[] data, int size)
        {
            ExternalDataInfo info = FromByteArray(data, size);
            return info != null && info.IsPurgedData;
        }

        static ExternalDataInfo FromByteArray(byte[] data, int size)
        {
            if (data == null || size <= 0)
                return null;

            try
            {
                // The size is capped at the array length, so a size larger than data reads only
                // what is there.
                using (MemoryStream stream = new MemoryStream(data, 0, Math.Min(size, data.Length)))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // The magic number tells a descriptor apart from ordinary revision data; any
                    // other first four bytes give null.
                    if (reader.ReadInt32() != MAGIC)
                        return null;

                    ExternalDataInfo result = new ExternalDataInfo();
                    result.mVolume = new Guid(reader.ReadBytes(16));
                    result.mComment = reader.ReadString();
                    result.mBaseFileName = reader.ReadString();
                    result.mRepId = new RepId(reader.ReadUInt32());
                    result.mRevId = reader.ReadInt64();
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Truncated or malformed input, such as fewer than 4 or 16 bytes, lands here and
                // is logged at debug level, not rethrown.
                mLog.DebugFormat("Not an external data descriptor: {0}", ex.Message);
                return null;
            }
        }

        Guid mVolume;
        string mComment;
        string mBaseFileName;
        RepId mRepId;
        long mRevId;

        const int MAGIC = 0x45585444;

        static readonly ILog mLog = LogManager.GetLogger("ExternalDataInfo");
    }
}
