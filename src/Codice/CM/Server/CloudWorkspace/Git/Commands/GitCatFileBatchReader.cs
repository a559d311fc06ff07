/*
 * Parses git cat-file batch output one object at a time: a header line "<sha> <type> <size>", a
 * body of exactly size bytes, then a single LF. For each object, callers must call
 * ReadHeaderAsync, then ReadExactAsync for the declared length, then ReadTrailingNewlineAsync, in
 * that order. All three share a pooled buffer in which mBufStart..mBufEnd holds bytes already read
 * from the source but not yet consumed. Header parsing fills that buffer, while body reads drain
 * it first and then read straight into the caller's array. Dispose returns the buffer to the pool.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal sealed class GitCatFileBatchReader : IDisposable
    {
        const byte LF_CHAR = 0x0A;
        const byte SPACE_CHAR = 0x20;
        /// <summary>
        /// A header line must fit in this buffer before its LF can be found, because the buffer is
        /// never grown.
        /// </summary>
        const int READ_BUFFER_SIZE = 8 * 1024;

        static readonly byte[] MISSING_BYTES = Encoding.ASCII.GetBytes("missing");

        internal GitCatFileBatchReader(Stream source, FlexibleBufferPool bufferPool)
        {
            mSource = source;
            mBufferPool = bufferPool;

            mBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(READ_BUFFER_SIZE);
            mBufStart = 0;
            mBufEnd = 0;
        }

        /// <summary>
        /// Returns the size field of the header and leaves mBufStart just past its LF, so body
        /// bytes that arrived in the same read stay buffered for ReadExactAsync. Throws
        /// FormatException if the sha differs from expectedHexSha or the object is reported
        /// missing.
        /// </summary>
        internal async Task<long> ReadHeaderAsync(
            byte[] expectedHexSha, CancellationToken ct)
        {
            // The LF is found first so the header can be validated against a complete line.
            int lfIndex = await FindLfInBufferAsync(ct).ConfigureAwait(false);

            long declaredLength = ParseHeader(
                mBuffer, mBufStart, lfIndex - mBufStart, expectedHexSha);

            mBufStart = lfIndex + 1;
            return declaredLength;
        }

        /// <summary>
        /// Fills dest from destOffset with exactly count bytes. For example, with 100 bytes
        /// buffered and count 300, the first 100 come from mBuffer and the other 200 are read
        /// directly from the source, possibly over several reads. A premature end of stream throws
        /// EndOfStreamException.
        /// </summary>
        internal async Task ReadExactAsync(
            byte[] dest, int destOffset, int count, CancellationToken ct)
        {
            int written = 0;

            // Drain any cat-file output already buffered before asking the source.
            int buffered = mBufEnd - mBufStart;

            if (buffered > 0)
            {
                // When count is smaller than what is buffered, only count bytes are taken. The
                // rest, such as the trailing LF and later headers, stays buffered for the next
                // call.
                int copied = Math.Min(buffered, count);

                Buffer.BlockCopy(mBuffer, mBufStart, dest, destOffset, copied);
                mBufStart += copied;
                written += copied;
            }

            while (written < count)
            {
                int n = await mSource
                    .ReadAsync(dest.AsMemory(destOffset + written, count - written), ct)
                    .ConfigureAwait(false);

                if (n == 0)
                    throw new EndOfStreamException(
                        "cat-file ended mid-body; expected " + count + " bytes, got " + written);

                written += n;
            }
        }

        internal async Task ReadTrailingNewlineAsync(CancellationToken ct)
        {
            // A blob whose content ends with LF still emits the delimiter right after the body;
            // refusing any byte other than LF here catches drift in the protocol contract.
            byte b = await ReadOneByteAsync(ct).ConfigureAwait(false);

            if (b != LF_CHAR)
                throw new FormatException(
                    "cat-file expected trailing LF, got 0x" + b.ToString("X2"));
        }

        public void Dispose()
        {
            mBufferPool.ReturnBuffer(mBuffer);
        }

        /// <summary>
        /// Returns the absolute index in mBuffer of the next LF at or after mBufStart, reading more
        /// from the source until one arrives.
        /// </summary>
        async Task<int> FindLfInBufferAsync(CancellationToken ct)
        {
            while (true)
            {
                int lf = Array.IndexOf(mBuffer, LF_CHAR, mBufStart, mBufEnd - mBufStart);

                if (lf >= 0)
                    return lf;

                if (mBufEnd == mBuffer.Length)
                {
                    if (mBufStart < 0)
                        throw new FormatException(
                            "cat-file header exceeds " + mBuffer.Length + " bytes");

                    // Compact the partial header to the front before reading more.
                    int remaining = mBufEnd - mBufStart;

                    if (remaining > 0)
                        Buffer.BlockCopy(mBuffer, mBufStart, mBuffer, 0, remaining);

                    mBufStart = 0;
                    mBufEnd = remaining;
                }

                int n = await mSource
                    .ReadAsync(mBuffer.AsMemory(mBufEnd, mBuffer.Length - mBufEnd), ct)
                    .ConfigureAwait(false);

                if (n == 0)
                    throw new EndOfStreamException("cat-file ended before LF in header");

                mBufEnd += n;
            }
        }

        /// <summary>
        /// Takes a pending byte from the buffer if there is one; otherwise it reads a single byte
        /// straight from the source without refilling mBuffer.
        /// </summary>
        async Task<byte> ReadOneByteAsync(CancellationToken ct)
        {
            if (mBufStart < mBufEnd)
            {
                byte inBuffer = mBuffer[mBufStart];
                mBufStart++;
                return inBuffer;
            }

            byte[] one = new byte[1];
            int n = await mSource.ReadAsync(one.AsMemory(0, 1), ct).ConfigureAwait(false);

            if (n == 0)
                throw new EndOfStreamException("cat-file ended where one byte was expected");

            return one[0];
        }

        /// <summary>
        /// Validates a header line without its LF. The sha field must equal expectedHexSha byte for
        /// byte, so letter case matters, and the type field between the two spaces is skipped
        /// unchecked. For "&lt;sha&gt; blob 42" the size span is "42" and 42 is returned.
        /// </summary>
        static long ParseHeader(
            byte[] buffer, int start, int length, byte[] expectedHexSha)
        {
            ReadOnlySpan<byte> header = new ReadOnlySpan<byte>(buffer, start, length);

            int firstSpace = header.IndexOf(SPACE_CHAR);
            if (firstSpace < 0)
                throw new FormatException("cat-file header missing first space");

            ReadOnlySpan<byte> shaSpan = header[..firstSpace];
            if (!shaSpan.SequenceEqual(expectedHexSha))
                throw new FormatException(
                    "cat-file header sha mismatch; expected " +
                    Encoding.ASCII.GetString(expectedHexSha) +
                    ", got " + Encoding.ASCII.GetString(shaSpan));

            ReadOnlySpan<byte> afterSha = header[(firstSpace + 1)..];

            int secondSpace = afterSha.IndexOf(SPACE_CHAR);

            if (secondSpace < 0)
            {
                // cat-file's missing header has no size field.
                if (afterSha.SequenceEqual(MISSING_BYTES))
                    throw new FormatException(
                        "cat-file reported missing object " + Encoding.ASCII.GetString(expectedHexSha));

                throw new FormatException(
                    "cat-file header missing second space and is not 'missing'");
            }

            ReadOnlySpan<byte> sizeSpan = afterSha[(secondSpace + 1)..];

            // Utf8Parser stops at the first non-digit, so requiring bytesConsumed to cover the
            // whole span rejects trailing text such as "42 x" or "42\r".
            if (!Utf8Parser.TryParse(sizeSpan, out long declaredLength, out int bytesConsumed)
                || bytesConsumed != sizeSpan.Length)
                throw new FormatException(
                    "cat-file header size is not a valid integer");

            if (declaredLength < 0)
                throw new FormatException("cat-file header size is negative");

            return declaredLength;
        }
        readonly Stream mSource;
        readonly FlexibleBufferPool mBufferPool;
        /// <summary>
        /// Reads from the source append at mBufEnd, and consumers advance mBufStart; unconsumed
        /// data lies between the two indexes.
        /// </summary>
        byte[] mBuffer;
        int mBufStart;
        int mBufEnd;
    }
}
