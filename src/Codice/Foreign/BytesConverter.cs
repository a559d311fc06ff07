/*
 * Converts a 40-character hexadecimal SHA-1 string into its 20 raw bytes, using a lookup table
 * indexed by character minus '0'. The bytes go into a single buffer owned by the instance, so each
 * call overwrites and returns the same array.
 */
namespace Codice.Foreign
{
    class BytesConverter
    {
        internal BytesConverter()
        {
            mReverseHexBytes = BuildReverseHexDigits();
        }

        internal byte[] GetBytesFromSha(string sha)
        {
            if (sha.Length != SHA_HEX_LENGTH)
                throw new ForeignSCMLocalizableException(
                    "BisyncShaNotValid");

            byte[] outBytes = mShaBuffer;

            if ((sha.Length & 1) == 1)
                sha += "0";

            for (int i = 0; i < sha.Length; i++)
            {
                // Each pass consumes two characters. After the inner increment i is odd, so i >> 1
                // is the byte index. Example: characters 2 and 3 form byte 1, and "a0" becomes
                // 160.
                int val = ConvertByte(sha[i++]) << 4;
                int ch = ConvertByte(sha[i]);

                outBytes[i >> 1] = (byte)(val + ch);
            }

            return outBytes;
        }

        byte[] BuildReverseHexDigits()
        {
            byte[] lookup = new byte[CHAR_RANGE_NUMBER];

            for (int i = 0; i < 10; ++i)
                lookup[i] = (byte)i;

            for (int i = 10; i < REVERSE_HEX_DIGITS_NUMBER; ++i)
            {
                // Places 'a' to 'f' at offsets 49 to 54 from '0', which is why the table has 55
                // entries. Only digits and lowercase a to f have entries.
                int index = i + ('a' - '0' - 10);
                lookup[index] = (byte)i;
            }

            return lookup;
        }

        byte ConvertByte(int i)
        {
            return mReverseHexBytes[i - '0'];
        }

        const int SHA_HEX_LENGTH = 40;
        const int LibGit2SHALen = 20;
        const int CHAR_RANGE_NUMBER = 55;
        const int REVERSE_HEX_DIGITS_NUMBER = 16;

        byte[] mReverseHexBytes;
        byte[] mShaBuffer = new byte[LibGit2SHALen];
    }
}
