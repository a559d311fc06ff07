using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// Paged map from an id to a raw commit hash. The page of an id is the id itself, reduced by
    /// the storage to its number of pages.
    /// </summary>
    internal class IntBytesStorage : KeyValueStorage<int, byte[]>
    {
        internal IntBytesStorage(string folder, int numberOfPages)
            : base(folder, new Operations(), numberOfPages)
        {
        }

        class Operations : KeyValueStorage<int, byte[]>.ITypeOperations
        {
            void KeyValueStorage<int, byte[]>.ITypeOperations.Write(
                PlasticBinaryWriter writer, int key, byte[] value)
            {
                writer.Write(key);
                writer.Write(value);
            }

            int KeyValueStorage<int, byte[]>.ITypeOperations.Read(
                BinaryReader reader, out byte[] value)
            {
                int key = reader.ReadInt32();
                value = reader.ReadBytes(ShaConverter.RAW_SIZE);
                return key;
            }

            ushort KeyValueStorage<int, byte[]>.ITypeOperations.GetPageNumber(int key)
            {
                return (ushort)((uint)key % 65536);
            }

            IEqualityComparer<int> KeyValueStorage<int, byte[]>.ITypeOperations.GetComparer()
            {
                return null;
            }
        }
    }
}
