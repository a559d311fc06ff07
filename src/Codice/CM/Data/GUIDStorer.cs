/*
 * Splits a Guid into two 64-bit integers and rebuilds a Guid from such a pair.
 */
using System;

namespace Codice.CM.Data
{
    public class GUIDStorer
    {
        public static void GuidToLongs(Guid guid, out long high, out long low)
        {
            // Bytes 0-7 of ToByteArray become low and bytes 8-15 become high, each read
            // little-endian; on big-endian hosts each half is reversed first, so every
            // architecture produces the same numbers.
            byte[] array = guid.ToByteArray();

            if (!BitConverter.IsLittleEndian)
            {
                Swap(array, 0, 7);
                Swap(array, 8, 15);
            }

            high = BitConverter.ToInt64(array, 8);
            low = BitConverter.ToInt64(array, 0);
        }

        public static Guid GuidFromLongs(long high, long low)
        {
            byte[] highBytes = BitConverter.GetBytes(high);
            byte[] lowBytes = BitConverter.GetBytes(low);

            // guiddata is one static buffer used by every caller, so filling it and building the
            // Guid both happen under mLock.
            lock (mLock)
            {
                if (!BitConverter.IsLittleEndian)
                {
                    Swap(highBytes, 0, 7);
                    Swap(lowBytes, 0, 7);
                }

                System.Array.Copy(highBytes, 0, guiddata, 8, highBytes.Length);
                System.Array.Copy(lowBytes, 0, guiddata, 0, highBytes.Length);

                return new Guid(guiddata);
            }
        }

        static void Swap(byte[] bytes, int start, int end)
        {
            for (int i = start, j = end; i < j; i++, j--)
            {
                byte tmp = bytes[i];
                bytes[i] = bytes[j];
                bytes[j] = tmp;
            }
        }

        static object mLock = new object();
        static byte[] guiddata = new byte[16];
    }
}
