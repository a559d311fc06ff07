/*
 * Maps raw hash bytes to an int in the paged key-value storage, supplying its record format, page
 * choice and key comparer. Each record is the key bytes followed by the Int32 value, and
 * byte-array keys are matched by content rather than by reference.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// Paged map from a raw commit hash to an id. The page of a hash is given by its first two
    /// bytes.
    /// </summary>
    internal class BytesIdStorage : KeyValueStorage<byte[], int>
    {
        internal BytesIdStorage(string folder, int numberOfPages)
            : base(folder, new Operations(), numberOfPages)
        {
        }

        class Operations : KeyValueStorage<byte[], int>.ITypeOperations
        {
            void KeyValueStorage<byte[], int>.ITypeOperations.Write(
                PlasticBinaryWriter writer, byte[] key, int value)
            {
                writer.Write(key);
                writer.Write(value);
            }

            byte[] KeyValueStorage<byte[], int>.ITypeOperations.Read(
                BinaryReader reader, out int value)
            {
                // The key is read back as exactly RAW_SIZE bytes, so a stored key must have that
                // length for the Int32 after it to line up.
                byte[] key = reader.ReadBytes(ShaConverter.RAW_SIZE);
                value = reader.ReadInt32();
                return key;
            }

            ushort KeyValueStorage<byte[], int>.ITypeOperations.GetPageNumber(byte[] key)
            {
                // The big-endian value of the first two bytes, 0 to 65535: a key starting 0x01
                // 0x02 goes to page 258. A key shorter than two bytes throws.
                return (ushort)(key[0] << 8 | key[1]);
            }

            IEqualityComparer<byte[]> KeyValueStorage<byte[], int>.ITypeOperations.GetComparer()
            {
                return new BytesComparer();
            }
        }

        class BytesComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] x, byte[] y)
            {
                if (x == null || y == null)
                    return x == y;

                if (x.Length != y.Length)
                    return false;

                for (int i = 0; i < x.Length; i++)
                {
                    if (x[i] != y[i])
                        return false;
                }

                return true;
            }

            public int GetHashCode(byte[] obj)
            {
                // Example: {1, 2} hashes to (17 * 31 + 1) * 31 + 2 = 16370. Equal contents always
                // give equal hashes, as Equals needs.
                int hash = 17;
                foreach (byte b in obj)
                    hash = hash * 31 + b;
                return hash;
            }
        }
    }
}
