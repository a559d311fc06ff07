/*
 * Computes a CRC-32C checksum as a .NET HashAlgorithm, so callers can use the standard ComputeHash
 * and TransformBlock pipeline. HashCore folds each incoming block into the running value in
 * mCurrentCrc, using a static 16×256 lookup table built once per type. HashFinal emits that value
 * as four bytes, most significant first. Initialize resets the running value, so an instance can
 * be reused.
 */
using System.Security.Cryptography;

namespace DatalayerFs.Cloud.Google
{
    internal class Crc32CAlgorithm : HashAlgorithm
    {
        public override void Initialize()
        {
            // Zero is the finished CRC of empty input, and Append inverts it on entry, so it is
            // also the correct starting point for the first block.
            mCurrentCrc = 0;
        }

        protected override void HashCore(byte[] input, int offset, int length)
        {
            mCurrentCrc = Append(input, offset, length, mCurrentCrc, mTable);
        }

        protected override byte[] HashFinal()
        {
            return new[]
            {
                (byte) (mCurrentCrc >> 24),
                (byte) (mCurrentCrc >> 16),
                (byte) (mCurrentCrc >> 8),
                (byte) mCurrentCrc
            };
        }

        /// <summary>
        /// Continues a CRC from the finished value of earlier blocks, so chained calls give the
        /// same result as one call over all the data. It processes 16 bytes per step with all
        /// sixteen sub-tables and handles the 0 to 15 leftover bytes one at a time with sub-table
        /// 0. A zero length returns initial unchanged. For 20 bytes, one 16-byte step runs and the
        /// tail loop handles 4.
        /// </summary>
        static uint Append(byte[] input, int offset, int length, uint initial, uint[] table)
        {
            // initial = CRC32C value returned for the previous blocks
            // input = subsequent block

            if (length == 0)
            {
                return initial;
            }

            uint crc = initial ^ uint.MaxValue;

            while (length >= 16)
            {
                uint term1 = table[3 * 256 + input[offset + 12]] ^
                             table[2 * 256 + input[offset + 13]] ^
                             table[256 + input[offset + 14]] ^
                             table[input[offset + 15]];

                uint term2 = table[7 * 256 + input[offset + 8]] ^
                             table[6 * 256 + input[offset + 9]] ^
                             table[5 * 256 + input[offset + 10]] ^
                             table[4 * 256 + input[offset + 11]];

                uint term3 = table[11 * 256 + input[offset + 4]] ^
                             table[10 * 256 + input[offset + 5]] ^
                             table[9 * 256 + input[offset + 6]] ^
                             table[8 * 256 + input[offset + 7]];

                // The first four bytes are combined with the current CRC and use the highest
                // sub-tables, because their effect is carried through the most following bytes;
                // byte 15 uses sub-table 0.
                uint term4 = table[15 * 256 + ((byte) crc ^ input[offset])] ^
                             table[14 * 256 + ((byte) (crc >> 8) ^ input[offset + 1])] ^
                             table[13 * 256 + ((byte) (crc >> 16) ^ input[offset + 2])] ^
                             table[12 * 256 + ((crc >> 24) ^ input[offset + 3])];

                crc = term4 ^ term3 ^ term2 ^ term1;

                length -= 16;
                offset += 16;
            }

            while (--length >= 0)
                crc = table[(byte) (crc ^ input[offset++])] ^ (crc >> 8);

            return crc ^ uint.MaxValue;
        }

        static uint[] mTable = BuildTable(CRC32C_POLY);
        const uint CRC32C_POLY = 0x82F63B78u;

        /// <summary>
        /// Entry t*256+i holds byte i after (t+1)*8 right-shift steps, which is its effect followed
        /// by t zero bytes; sub-table 0 is the ordinary byte-wise table.
        /// </summary>
        static uint[] BuildTable(uint poly)
        {
            uint[] table = new uint[256 * 16];
            for (uint i = 0; i < 256; i++)
            {
                uint res = i;
                for (int t = 0; t < DEGREE; t++)
                {
                    for (int k = 0; k < DEGREE_1; k++)
                        res = ((res & 1) == 1) ? poly ^ (res >> 1) : (res >> 1);

                    table[(t * 256) + i] = res;
                }
            }
            
            return table;
        }
        
        const int DEGREE_1 = 8;
        const int DEGREE = 16;
        
        uint mCurrentCrc;
    }
}
