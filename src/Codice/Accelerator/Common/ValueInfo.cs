/*
 * Holds one value's numeric id together with its size and 64-bit hash.
 */
namespace Codice.Accelerator.Common
{
    public class ValueInfo
    {
        public ValueInfo(uint id, long size, ulong hash)
        {
            Id = id;
            Size = size;
            Hash = hash;
        }

        public uint Id;
        public long Size;
        public ulong Hash;
    }
}
