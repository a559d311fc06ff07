/*
 * Shrinks repeated strings on the wire. The writer registers each distinct string in a dictionary
 * that assigns consecutive short indexes, writes each value as its index, and sends the cache as a
 * string array; the reader loads that array and maps indexes back. Null and empty strings never
 * enter the cache and travel as the reserved indexes -1 and -2.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal static class SerializeStringIndexCache
    {
        internal static void IndexString(string value, Dictionary<string, short> indexCache)
        {
            if (string.IsNullOrEmpty(value))
                return;

            if (indexCache.ContainsKey(value))
                return;

            // Indexes follow insertion order, so indexing "a", "b", "a" gives a=0 and b=1, and the
            // indexes stay dense from 0 to Count-1.
            indexCache[value] = (short)indexCache.Count;
        }

        internal static void SerializeValueAsIndex(
            string value,
            Dictionary<string, short> indexCache,
            PlasticBinaryWriter writer)
        {
            if (value == null)
            {
                writer.WriteInt16(-1);
                return;
            }

            if (value == string.Empty)
            {
                writer.WriteInt16(-2);
                return;
            }

            // The value must have been passed to IndexString first, or the dictionary indexer
            // throws KeyNotFoundException.
            writer.WriteInt16(indexCache[value]);
        }

        internal static string DeserializeValueFromIndex(
            string[] indexCache,
            PlasticBinaryReader reader)
        {
            short index = reader.ReadInt16();

            if (index == -1)
                return null;

            if (index == -2)
                return string.Empty;

            // The index must point to an entry of the received index cache.
            if (indexCache == null || index < 0 || index >= indexCache.Length)
                throw new InvalidDataException(
                    string.Format("Invalid string index {0} received.", index));

            return indexCache[index];
        }

        internal static void SerializeIndex(Dictionary<string, short> indexCache, PlasticBinaryWriter writer)
        {
            string[] indexes = GetArrayFromIndex(indexCache);

            writer.WriteInt32(indexes.Length);
            foreach (string index in indexes)
            {
                writer.WriteString(index);
            }
}

        internal static string[] DeserializeIndex(PlasticBinaryReader reader)
        {
            int indexCacheLength = reader.ReadInt32();

            // Indexes are serialized as Int16 values, so the cache can never hold more
            // entries than that type can address.
            if (indexCacheLength < 0 || indexCacheLength > short.MaxValue + 1)
                throw new InvalidDataException(
                    string.Format("Invalid string index cache length {0} received.", indexCacheLength));

            string[] indexes = new string[indexCacheLength];

            for (int i = 0; i < indexes.Length; i++)
            {
                indexes[i] = reader.ReadString();
            }

            return indexes;
        }

        static string[] GetArrayFromIndex(Dictionary<string, short> indexCache)
        {
            string[] result = new string[indexCache.Count];

            // Each string goes into the slot of its index. Because indexes are dense, every slot
            // is filled and the array order matches what DeserializeValueFromIndex looks up.
            foreach (KeyValuePair<string, short> byUrlIndex in indexCache)
            {
                result[byUrlIndex.Value] = byUrlIndex.Key;
            }

            return result;
        }
    }
}
