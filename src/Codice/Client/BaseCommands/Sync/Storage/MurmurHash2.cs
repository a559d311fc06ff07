/*
 * Computes the 32-bit MurmurHash2 of a byte array with a fixed seed. Each 4-byte block is read
 * little-endian, mixed and folded into the running hash; the 1 to 3 leftover bytes are folded in
 * afterwards, and a final shift-and-multiply pass spreads the bits.
 */
namespace Codice.Client.BaseCommands.Sync.Storage
{
    public static class MurmurHash2
    {
        /// <summary>Generates a 32-bit hash from data.</summary>
        /// <param name="data">The input.  Cannot be null.</param>
        /// <returns>The hash.</returns>
        public static uint Hash(byte[] data)
        {
            return Hash(data, 3314489979);
        }

        /// <summary>
        /// Multiplier and shift of the mixing steps; r is also the shift that places the fourth
        /// byte of a block into the top 8 bits.
        /// </summary>
        const uint m = 0x5bd1e995;
        const int r = 24;

        /// <summary>Generates a 32-bit hash from data.</summary>
        /// <param name="data">The input.  Cannot be null.</param>
        /// <param name="seed">The seed.</param>
        /// <returns>The hash.</returns>
        static uint Hash(byte[] data, uint seed)
        {
            int length = data.Length;
            // An empty array returns 0 whatever the seed; a null array throws when Length is read.
            if (length == 0)
                return 0;

            uint h = seed ^ (uint)length;
            int i = 0;
            while (length >= 4)
            {
                uint k = (uint)(data[i++] | data[i++] << 8 | data[i++] << 16 | data[i++] << r);
                k *= m;
                k ^= k >> r;
                k *= m;

                h *= m;
                h ^= k;
                length -= 4;
            }
            // For example, a 7-byte input runs the loop once and arrives here with 3 bytes left,
            // taking case 3.
            switch (length)
            {
                case 3:
                    h ^= (ushort)(data[i++] | data[i++] << 8);
                    h ^= (uint)(data[i] << 16);
                    h *= m;
                    break;
                case 2:
                    h ^= (ushort)(data[i++] | data[i] << 8);
                    h *= m;
                    break;
                case 1:
                    h ^= data[i];
                    h *= m;
                    break;
            }

            h ^= h >> 13;
            h *= m;
            h ^= h >> 15;

            return h;
        }
    }
}
