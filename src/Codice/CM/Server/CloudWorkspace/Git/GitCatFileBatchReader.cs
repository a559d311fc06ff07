using System;
using System.Buffers.Text;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    /// <summary>
    /// Reads successive frames from the streamed <c>git cat-file --batch</c> protocol.
    /// The reader is positional: each call consumes exactly one frame and leaves
    /// the stream pointer at the next frame's start. A frame is exactly
    /// <c>&lt;sha&gt; SP blob SP &lt;size&gt; LF</c> (header) + <c>&lt;size&gt;</c> raw body bytes
    /// + <c>LF</c> (trailing). Drop or re-order a step and every subsequent frame
    /// is corrupt; the caller is expected to either consume every frame or
    /// dispose the reader and kill the process.
    /// </summary>
    internal sealed class GitCatFileBatchReader : IDisposable
    {
        internal GitCatFileBatchReader(Stream source, FlexibleBufferPool bufferPool)
        {
            mSource = source;
            mBufferPool = bufferPool;
            mBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(READ_BUFFER_SIZE);
            mBufStart = 0;
            mBufEnd = 0;
        }

        /// <summary>
        /// Read the next frame's header line (a single LF-terminated line) and
        /// return the body size in bytes parsed from it. The caller must then
        /// read exactly <c>size</c> bytes via <see cref="ReadExactAsync"/> and
        /// finish the frame with <see cref="ReadTrailingNewlineAsync"/>.
        /// </summary>
        internal async Task<long> ReadHeaderAsync(byte[] expectedHexSha, CancellationToken ct)
        {
            // The buffer may already hold bytes left over from the previous frame's read, so the
            // LF search starts at mBufStart rather than issuing a fresh read.
            int lineEnd = await FindLfInBufferAsync(ct).ConfigureAwait(false);
            // The header length excludes the LF itself; a sha that differs from the requested one
            // throws here instead of letting the reader drift onto another object's body.
            long size = ParseHeader(mBuffer, mBufStart, lineEnd - mBufStart, expectedHexSha);
            // Moving past the LF leaves mBufStart at the first body byte, which is where
            // ReadExactAsync expects to begin.
            mBufStart = lineEnd + 1; // consume the LF
            return size;
        }

        /// <summary>
        /// Copy exactly <paramref name="count"/> bytes from the pipe into
        /// <paramref name="dest"/> starting at <paramref name="destOffset"/>,
        /// draining any bytes already buffered past the header first.
        /// </summary>
        internal async Task ReadExactAsync(byte[] dest, int destOffset, int count, CancellationToken ct)
        {
            int written = 0;
            int buffered = mBufEnd - mBufStart;

            // Bytes read along with the header belong to this body and must be copied out first,
            // or the body would be read out of order.
            if (buffered > 0)
            {
                // If more is buffered than count, the excess stays for the trailing LF and the
                // next header.
                int take = Math.Min(buffered, count);
                Buffer.BlockCopy(mBuffer, mBufStart, dest, destOffset, take);
                mBufStart += take;
                written += take;
            }

            while (written < count)
            {
                // Once the buffer is drained, reads go straight into dest, so large bodies never
                // pass through the 8192-byte buffer.
                int read = await mSource.ReadAsync(dest.AsMemory(destOffset + written, count - written), ct).ConfigureAwait(false);
                // A zero-byte read means cat-file closed its output mid-body, and the frame can
                // never be completed.
                if (read == 0)
                {
                    throw new EndOfStreamException(
                        "cat-file ended mid-body; expected " + count + " bytes, got " + written);
                }
                written += read;
            }
        }

        /// <summary>
        /// Read and verify the LF that cat-file emits after every body.
        /// Throws if any other byte is encountered - that would mean our
        /// position drift occurred and the stream is unusable.
        /// </summary>
        internal async Task ReadTrailingNewlineAsync(CancellationToken ct)
        {
            // The LF is often already in the buffer after a short body, so ReadOneByteAsync checks
            // there before touching the stream.
            byte b = await ReadOneByteAsync(ct).ConfigureAwait(false);
            if (b != LF)
                throw new FormatException("cat-file expected trailing LF, got 0x" + b.ToString("X2"));
        }

        public void Dispose()
        {
            mBufferPool.ReturnBuffer(mBuffer);
        }

        /// <summary>
        /// Scan the buffer for an LF; if not present, top up via another read.
        /// Returns the absolute position of the LF in <see cref="mBuffer"/>.
        /// </summary>
        async Task<int> FindLfInBufferAsync(CancellationToken ct)
        {
            while (true)
            {
                // Only the unconsumed window [mBufStart, mBufEnd) is searched, so LFs belonging to
                // earlier frames are never matched.
                int idx = Array.IndexOf(mBuffer, LF, mBufStart, mBufEnd - mBufStart);
                if (idx >= 0)
                    return idx;

                // A full buffer leaves no room for the next read, so the unconsumed tail is
                // compacted to offset 0 first.
                if (mBufEnd == mBuffer.Length)
                {
                    // Headers are tiny (40 + 1 + size-name + 1); hitting a full
                    // buffer with no LF means something is wrong with the framing.
                    if (mBufStart < 0)
                        throw new FormatException("cat-file header exceeds " + mBuffer.Length + " bytes");

                    // For example, with mBufStart 8000 and mBufEnd 8192, the 192 unread bytes move
                    // to 0..191 and the next read fills from 192.
                    int remaining = mBufEnd - mBufStart;
                    if (remaining > 0)
                        Buffer.BlockCopy(mBuffer, mBufStart, mBuffer, 0, remaining);
                    mBufStart = 0;
                    mBufEnd = remaining;
                }

                // If mBufStart is already 0 when the buffer is full, compaction frees nothing and
                // this read has zero length.
                int read = await mSource.ReadAsync(mBuffer.AsMemory(mBufEnd, mBuffer.Length - mBufEnd), ct).ConfigureAwait(false);
                if (read == 0)
                    throw new EndOfStreamException("cat-file ended before LF in header");
                mBufEnd += read;
            }
        }

        /// <summary>
        /// Per-byte read, used only for the body's trailing LF. Drains the
        /// internal buffer first so callers sharing this reader stay in sync.
        /// </summary>
        async Task<byte> ReadOneByteAsync(CancellationToken ct)
        {
            if (mBufStart < mBufEnd)
            {
                byte b = mBuffer[mBufStart];
                mBufStart++;
                return b;
            }

            // A one-byte array is allocated here only when the buffer is empty, which happens just
            // for the trailing LF.
            byte[] one = new byte[1];
            int read = await mSource.ReadAsync(one.AsMemory(0, 1), ct).ConfigureAwait(false);
            if (read == 0)
                throw new EndOfStreamException("cat-file ended where one byte was expected");
            return one[0];
        }

        static long ParseHeader(byte[] buffer, int start, int length, byte[] expectedHexSha)
        {
            ReadOnlySpan<byte> line = new ReadOnlySpan<byte>(buffer, start, length);

            int firstSpace = line.IndexOf(SPACE);
            if (firstSpace < 0)
                throw new FormatException("cat-file header missing first space");

            ReadOnlySpan<byte> shaSpan = line.Slice(0, firstSpace);
            // The id echoed by cat-file must match byte for byte, and the comparison is
            // case-sensitive.
            if (!shaSpan.SequenceEqual(expectedHexSha))
                throw new FormatException(
                    "cat-file header sha mismatch; expected " + Encoding.ASCII.GetString(expectedHexSha)
                    + ", got " + Encoding.ASCII.GetString(shaSpan));

            ReadOnlySpan<byte> rest = line.Slice(firstSpace + 1);
            int secondSpace = rest.IndexOf(SPACE);
            if (secondSpace < 0)
            {
                // Either "<sha> missing" (the object isn't in the ODB) or a
                // malformed header that lost its size. The two cases need
                // different diagnostics even though both reject the frame.
                if (rest.SequenceEqual(MISSING_BYTES))
                    throw new FormatException("cat-file reported missing object " + Encoding.ASCII.GetString(expectedHexSha));
                throw new FormatException("cat-file header missing second space and is not 'missing'");
            }

            ReadOnlySpan<byte> sizeSpan = rest.Slice(secondSpace + 1);
            // Requiring consumed to equal the span length rejects trailing bytes after the digits,
            // such as a stray CR.
            if (!Utf8Parser.TryParse(sizeSpan, out long size, out int consumed) || consumed != sizeSpan.Length)
                throw new FormatException("cat-file header size is not a valid integer");
            // Callers later pass the size as an int count, so a negative value has to be rejected
            // here.
            if (size < 0)
                throw new FormatException("cat-file header size is negative");

            return size;
        }

        readonly Stream mSource;
        readonly FlexibleBufferPool mBufferPool;
        byte[] mBuffer;
        int mBufStart;
        int mBufEnd;

        const byte LF = (byte)'\n';
        const byte SPACE = (byte)' ';
        const int READ_BUFFER_SIZE = 8192;

        static readonly byte[] MISSING_BYTES = Encoding.ASCII.GetBytes("missing");
    }
}
