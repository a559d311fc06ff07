/*
 * Appends fixed-size records, each an int id followed by two longs, to a file and reads the whole
 * file back as a list. Serialize opens the file in append mode on every call, so repeated calls
 * add records in call order. Deserialize relies on each record taking 20 bytes (4 + 8 + 8) to know
 * how many to read.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Transactions
{
    internal static class AttributeRealizationUpdateSerializer
    {
        /// <summary>
        /// One record as stored on disk; the field order matches both the write order and the read
        /// order.
        /// </summary>
        internal class UpdateOperation
        {
            internal int Id;
            internal long ValueOffset;
            internal long UtcTimeTicks;
        }

        /// <summary>
        /// FileMode.Append creates the file when it does not exist yet.
        /// </summary>
        internal static void Serialize(int objId, long valueOffset, long utcTimeTicks, string path)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(
                new FileStream(path, FileMode.Append, FileAccess.Write));


            try
            {
                writer.WriteInt32(objId);
                writer.WriteInt64(valueOffset);
                writer.WriteInt64(utcTimeTicks);
            }
            finally
            {
                writer.CloseFile();
            }
        }

        internal static List<UpdateOperation> Deserialize(string path)
        {
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);

            PlasticBinaryReader reader = new PlasticBinaryReader(fs);

            try
            {
                List<UpdateOperation> ops = new List<UpdateOperation>();
                long fsLength = fs.Length;

                // The loop counts bytes, not records: a 60-byte file yields three records.
                for (int i = 0; i < fsLength; i += 20)
                {
                    UpdateOperation op = new UpdateOperation();
                    op.Id = reader.ReadInt32();
                    op.ValueOffset = reader.ReadInt64();
                    op.UtcTimeTicks = reader.ReadInt64();
                    ops.Add(op);
                }

                return ops;
            }
            finally
            {
                reader.Close();
            }
        }
    }
}
