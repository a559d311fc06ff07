/*
 * Writes a list of int ids to a file as back-to-back 4-byte values, appending after any ids
 * already there, and reads the file back as a list in the same order.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Transactions
{
    internal static class ReferenceIdsSerializer
    {
        internal static void Serialize(List<int> ids, string path)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(
                new FileStream(path, FileMode.Append,FileAccess.Write));

            try
            {
                foreach (int id in ids)
                    writer.WriteInt32(id);
            }
            finally
            {
                writer.CloseFile();
            }
        }

        internal static List<int> Deserialize(string path)
        {
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            PlasticBinaryReader reader = new PlasticBinaryReader(fs);

            try
            {
                List<int> ids = new List<int>();
                long fileSize = fs.Length;

                // The count comes from the file length alone: a 12-byte file gives three ids, and
                // duplicates are kept as written.
                for (int i = 0; i < fileSize; i += 4)
                    ids.Add(reader.ReadInt32());

                return ids;
            }
            finally
            {
                reader.Close();
            }
        }
    }
}
