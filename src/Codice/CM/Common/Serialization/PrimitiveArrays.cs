/*
 * Converts arrays of long, ulong and RepId values to and from a length-prefixed binary form: a
 * 32-bit count, then each element in order, with a RepId written as two 32-bit fields. Serialize
 * writes a null array as count zero, so it reads back as an empty array, not null. Each reader
 * rejects a negative count and caps the list's starting capacity.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    static class LongArray
    {
        /// <summary>
        /// Caps the capacity reserved up front, so a large or corrupt count read from the stream
        /// cannot force a huge allocation before any element is read. The list still grows past
        /// this cap as elements arrive.
        /// </summary>
        const int MaxInitialCapacity = 4096;

        internal static void Serialize(long[] data, PlasticBinaryWriter writer)
        {
            if (data == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(data.Length);
            for (int i = 0; i < data.Length; i++)
                writer.WriteInt64(data[i]);
        }

        internal static long[] Deserialize(PlasticBinaryReader reader)
        {
            // A null reader yields an empty array without reading anything.
            if (reader == null)
                return new long[0];

            int lenght = reader.ReadInt32();
            return DeserializeForLength(reader, lenght);
        }

        /// <summary>
        /// Reads exactly len elements after the caller has already read the count. For example, len
        /// 10000 reserves 4096 slots, and the list grows while the other 5904 values are read.
        /// </summary>
        internal static long[] DeserializeForLength(PlasticBinaryReader reader, int len)
        {
            if (len < 0)
                throw new InvalidDataException("Invalid array length: " + len);

            if (len == 0)
                return new long[0];

            List<long> result = new List<long>(Math.Min(len, MaxInitialCapacity));

            for (int i = 0; i < len; i++)
                result.Add(reader.ReadInt64());

            return result.ToArray();
        }
    }

    static class ULongArray
    {
        const int MaxInitialCapacity = 4096;

        internal static void Serialize(ulong[] data, PlasticBinaryWriter writer)
        {
            if (data == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(data.Length);
            for (int i = 0; i < data.Length; i++)
                writer.WriteUInt64(data[i]);
        }

        internal static ulong[] Deserialize(PlasticBinaryReader reader)
        {
            if (reader == null)
                return new ulong[0];

            int lenght = reader.ReadInt32();
            // Unlike LongArray, a zero count is not returned early: the loop runs no times and
            // ToArray gives an empty array.
            if (lenght < 0)
                throw new InvalidDataException("Invalid array length: " + lenght);

            List<ulong> result = new List<ulong>(Math.Min(lenght, MaxInitialCapacity));

            for (int i = 0; i < lenght; i++)
                result.Add(reader.ReadUInt64());

            return result.ToArray();
        }
    }

    static class RepIdArray
    {
        const int MaxInitialCapacity = 4096;

        internal static void Serialize(RepId[] data, PlasticBinaryWriter writer)
        {
            if (data == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                // Deserialize reads these two fields back in this same order, Id then
                // DeprecatedModuleId.
                writer.WriteUInt32(data[i].Id);
                writer.WriteUInt32(data[i].DeprecatedModuleId);
            }
        }

        internal static RepId[] Deserialize(PlasticBinaryReader reader)
        {
            if (reader == null)
                return new RepId[0];

            int lenght = reader.ReadInt32();
            if (lenght < 0)
                throw new InvalidDataException("Invalid array length: " + lenght);

            List<RepId> result = new List<RepId>(Math.Min(lenght, MaxInitialCapacity));

            for (int i = 0; i < lenght; i++)
            {
                RepId rep = new RepId();
                rep.Id = reader.ReadUInt32();
                rep.DeprecatedModuleId = reader.ReadUInt32();
                result.Add(rep);
            }

            return result.ToArray();
        }
    }
}
