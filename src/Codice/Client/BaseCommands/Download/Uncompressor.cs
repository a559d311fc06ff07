/*
 * Decompresses a data block into a buffer supplied by the caller and times the work. For
 * uncompressed data it returns the input array itself with dstSize set to inputLen. Callers must
 * therefore use the returned array and dstSize rather than outputBuffer.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    internal class Uncompressor
    {
        internal static byte[] Uncompress(
            EnumCompressionType compression,
            byte[] input,
            int inputLen,
            byte[] outputBuffer,
            StatTimer.KnownTimers uncompressTimer,
            out int dstSize)
        {
            if (compression == EnumCompressionType.enNone)
            {
                dstSize = inputLen;
                return input;
            }

            int nStartTime = StatTimer.GetTime();
            dstSize = Codice.CM.Common.Compression.Uncompress(
                compression,
                input,
                inputLen,
                outputBuffer);
            StatTimer.UpdateTimer(uncompressTimer, nStartTime);
            return outputBuffer;
        }
    }
}
