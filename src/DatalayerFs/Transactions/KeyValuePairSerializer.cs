/*
 * Stores int-to-int pairs as consecutive 8-byte records, key then value, appended to a file, and
 * rebuilds a dictionary from them. Both Serialize overloads append, so pairs written by separate
 * calls or by either overload end up in the same file. Deserialize reads every pair back in file
 * order.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Transactions
{
    internal static class KeyValuePairSerializer
    {
        internal static void Serialize(int key, int value, string path)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(
                new FileStream(path, FileMode.Append, FileAccess.Write));

            try
            {
                writer.WriteInt32(key);
                writer.WriteInt32(value);
            }
            finally
            {
                writer.CloseFile();
            }
        }

        /// <summary>
        /// Pairs are written in the dictionary's enumeration order; an empty dictionary still
        /// creates the file but adds no bytes to it.
        /// </summary>
        internal static void Serialize(Dictionary<int,int> dict, string path)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(
                new FileStream(path, FileMode.Append, FileAccess.Write));

            try
            {
                foreach (KeyValuePair<int, int> kvp in dict)
                {
                    writer.WriteInt32(kvp.Key);
                    writer.WriteInt32(kvp.Value);
                }
            }
            finally
            {
                writer.CloseFile();
            }
        }

        internal static Dictionary<int,int> Deserialize(string path)
        {
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);

            PlasticBinaryReader reader = new PlasticBinaryReader(fs);

            try
            {
                Dictionary<int, int> dict = new Dictionary<int, int>();
                long fsLength = fs.Length;

                // Each pass consumes 8 bytes. Dictionary.Add throws if the same key was appended
                // twice, for example by two calls of the single-pair overload with key 3, so the
                // file must hold each key only once.
                for (int i = 0; i < fsLength; i += 8)
                    dict.Add(reader.ReadInt32(), reader.ReadInt32());

                return dict;
            }
            finally
            {
                reader.Close();
            }
        }
    }
}
