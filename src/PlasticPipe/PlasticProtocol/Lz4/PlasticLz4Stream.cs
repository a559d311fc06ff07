/*
 * Wraps another stream, writing data as chunks that are LZ4-compressed when that makes them
 * smaller, and reading those chunks back as plain bytes. Each chunk starts with a 1-, 2- or 5-byte
 * header: the top bit marks compression, the next two bits pick the size encoding, and the
 * remaining bits carry the payload length. Write splits data into pieces of at most 5 MB,
 * compresses each piece into a pooled buffer, and sends the header and payload in one write. Read
 * decodes one chunk at a time into a pooled buffer kept between calls, and serves callers from it
 * until it is drained. Two stopwatches add up the time spent compressing and uncompressing.
 */
using System.IO;

using Codice.Utils;
using Codice.Utils.Buffers;

namespace PlasticPipe.PlasticProtocol.Lz4
{
    public sealed class PlasticLz4Stream : Stream
    {
        /// <summary>
        /// The values match bits 5 and 6 of the first header byte: Tiny keeps the length in that
        /// byte, Small adds one length byte, and Int adds four big-endian length bytes.
        /// </summary>
        enum SizeType
        {
            Tiny = 0,
            Small = 1,
            Int = 2
        }

        public PlasticLz4Stream(Stream target, FlexibleBufferPool lz4BufferPool)
        {
            mTarget = target;
            mBufferPool = lz4BufferPool;
        }

        /// <summary>
        /// The stopwatch only resumes and pauses, so this is the total compression time over every
        /// Write since construction.
        /// </summary>
        internal long GetCompressTimeMsec()
        {
            return mCompressStopwatch.ElapsedMilliseconds;
        }

        internal long GetUncompressTimeMsec()
        {
            return mUncompressStopwatch.ElapsedMilliseconds;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Bytes come from the pending decoded chunk first, so one call returns at most what
            // remains in that chunk. End of stream is not signalled by returning 0; SafeRead
            // throws an IOException instead.
            if (mCurrentReadChunk != null && mCurrentReadChunk.Read < mCurrentReadChunk.Total)
            {
                int read = System.Math.Min(count, mCurrentReadChunk.Total - mCurrentReadChunk.Read);

                System.Buffer.BlockCopy(
                    mCurrentReadChunk.Buffer,
                    mCurrentReadChunk.Read,
                    buffer,
                    offset,
                    read);

                mCurrentReadChunk.Read += read;

                // Once drained, the buffer goes back to the pool at once. Read == Total makes the
                // next call read a new header, and clearing Buffer stops FreeBuffers from
                // returning it again.
                if (mCurrentReadChunk.Read == mCurrentReadChunk.Total)
                {
                    mBufferPool.ReturnBuffer(mCurrentReadChunk.Buffer);
                    mCurrentReadChunk.Buffer = null;
                }

                return read;
            }

            // Sized for the longest header; only the first byte is read until it tells how many
            // length bytes follow.
            byte[] header = new byte[5];
            SafeRead(header, 0, 1, mTarget);

            bool bCompressed;
            SizeType sizeType;
            FromHeader(header, out bCompressed, out sizeType);

            if (sizeType == SizeType.Small)
            {
                SafeRead(header, 1, 1, mTarget);
            }
            else if (sizeType == SizeType.Int)
            {
                SafeRead(header, 1, 4, mTarget);
            }

            // A size-type value of 3 (both bits set) decodes to 0 here, as does a Tiny header with
            // length 0, and both are rejected.
            int size = SizeFromHeader(sizeType, header);
            if (size <= 0)
            {
                throw new System.Exception("LZ4 error calculating size from header");
            }

            mCurrentReadChunk = ReadChunk(size, bCompressed, mTarget, mBufferPool, mUncompressStopwatch);
            // The new chunk always has Total above zero, so this call takes the copy branch and
            // recurses only once.
            return Read(buffer, offset, count);
        }

        /// <summary>
        /// Holds decoded bytes between Read calls: Buffer is a pooled buffer owned by the stream,
        /// Total is the number of valid bytes in it, and Read is how many have been handed out.
        /// </summary>
        class CurrentReadChunk
        {
            internal int Total;
            internal byte[] Buffer;
            internal int Read;
        }

        static CurrentReadChunk ReadChunk(
            int size,
            bool bCompressed,
            Stream target,
            FlexibleBufferPool bufferPool,
            System.Diagnostics.Stopwatch stopWatch)
        {
            CurrentReadChunk result = new CurrentReadChunk();
            result.Read = 0;

            byte[] read = bufferPool.TakeBufferUsingConfiguredWaitTime(size);
            byte[] uncompressBuf = null;

            try
            {
                SafeRead(read, 0, size, target);

                if (!bCompressed)
                {
                    result.Buffer = read;
                    result.Total = size;
                    // Clearing the local hands ownership to the result, so the finally block does
                    // not give this buffer back to the pool while the chunk still uses it.
                    read = null;
                    return result;
                }

                stopWatch.Start();

                // 5 MB matches the largest piece Write sends, so any chunk written by this class
                // fits here once uncompressed.
                uncompressBuf = bufferPool.TakeBufferUsingConfiguredWaitTime(MB * 5);
                int notcompressedbytes = 0;

                notcompressedbytes = Uncompress(read, uncompressBuf, 0, size, uncompressBuf.Length);

                stopWatch.Stop();

                if (notcompressedbytes <= 0)
                    throw new System.Exception("Error in lz4 uncompress. Can't uncompress before the buffer is not big enough. Uncompressed size = " +
                        notcompressedbytes.ToString());

                result.Buffer = uncompressBuf;
                result.Total = notcompressedbytes;

                return result;
            }
            catch (System.Exception)
            {
                // Only the output buffer is returned here; the finally block returns the
                // compressed input buffer on every path.
                bufferPool.ReturnBuffer(uncompressBuf);
                throw;
            }
            finally
            {
                bufferPool.ReturnBuffer(read);
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until exactly size bytes
        /// arrive. A return of 0 means the peer closed and becomes an IOException.
        /// </summary>
        static void SafeRead(byte[] buffer, int offset, int size, Stream st)
        {
            int totalRead = 0;

            while (totalRead < size)
            {
                int read = st.Read(
                    buffer,
                    offset + totalRead,
                    size - totalRead);

                if (read == 0)
                {
                    throw new System.IO.IOException(
                        "Can't continue reading. The socket was closed");
                }

                totalRead += read;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The reader uncompresses each chunk into a 5 MB buffer, so a longer write goes out
            // in chunks of at most 5 MB.
            if (count > MB * 5)
            {
                // For example, 12 MB goes out as 5 MB, then the recursion on the other 7 MB sends
                // 5 MB and 2 MB: three chunks, each with its own header.
                Write(buffer, offset, MB * 5);
                Write(buffer, offset + MB * 5, count - MB * 5);
                return;
            }

            byte[] compressed = mBufferPool.TakeBufferUsingConfiguredWaitTime(count);
            try
            {
                mCompressStopwatch.Start();
                int compressed_size = Compress(buffer, compressed, offset, count, compressed.Length);
                mCompressStopwatch.Stop();

                // Sending the raw bytes when compression does not shrink them, or returns a
                // non-positive size, keeps every payload at most count bytes.
                if (compressed_size > count || compressed_size <= 0)
                {
                    byte[] header = CreateHeader(false, count);
                    WriteToStream(mTarget, header, buffer, offset, count, mBufferPool);
                    return;
                }

                byte[] compressed_header = CreateHeader(true, compressed_size);
                WriteToStream(mTarget, compressed_header, compressed, 0, compressed_size, mBufferPool);
            }
            finally
            {
                mBufferPool.ReturnBuffer(compressed);
            }
        }

        static void WriteToStream(
            Stream target,
            byte[] header,
            byte[] buffer,
            int bufferOffset,
            int bufferCount,
            FlexibleBufferPool bufferPool)
        {
            // The header and payload are copied into one pooled buffer, so the target gets a
            // single Write per chunk.
            byte[] data = bufferPool.TakeBufferUsingConfiguredWaitTime(header.Length + bufferCount);
            try
            {
                System.Buffer.BlockCopy(header, 0, data, 0, header.Length);
                System.Buffer.BlockCopy(buffer, bufferOffset,
                    data, header.Length, bufferCount);

                target.Write(data, 0, header.Length + bufferCount);
            }
            finally
            {
                bufferPool.ReturnBuffer(data);
            }
        }

        static unsafe int Compress(byte[] input, byte[] output, int inputOffset, int inputSize, int outputSize)
        {
            // fixed pins both arrays so the native LZ4 calls can use raw pointers. Taking
            // &output[0] needs a non-empty output array.
            fixed (byte* inpPtr = &input[inputOffset], outPtr = &output[0])
            {
                return Lz4Api.LZ4_compress(inpPtr, outPtr, inputSize, outputSize);
            }
        }

        static unsafe int Uncompress(byte[] input, byte[] output, int inputOffset, int inputSize, int outputSize)
        {
            fixed (byte* inpPtr = &input[inputOffset], outPtr = &output[0])
            {
                return Lz4Api.LZ4_uncompress(inpPtr, outPtr, inputSize, outputSize);
            }
        }

        static void FromHeader(
            byte[] header,
            out bool bCompressed,
            out SizeType sizeType)
        {
            byte b = header[0];

            // Bit 7 is the compression flag; masking with 127 drops it, so the shift leaves only
            // the two size-type bits.
            bCompressed = (b & 128) == 128;

            sizeType = (SizeType)((b & 127) >> 5);
        }

        static int SizeFromHeader(SizeType sizeType, byte[] header)
        {
            // For example, bytes 0xA1 0x2C decode as compressed; (0x21 >> 5) = 1 gives Small, and
            // the size is ((0x21 & 31) << 8) + 0x2C = 256 + 44 = 300.
            switch (sizeType)
            {
                case SizeType.Tiny:
                    return header[0] & 31;

                case SizeType.Small:
                    return ((header[0] & 31) << 8) + header[1];

                case SizeType.Int:
                    return header[1] << 24 |
                        header[2] << 16 |
                        header[3] << 8 |
                        header[4];
            }

            return 0;
        }

        static byte[] CreateHeader(bool bCompressed, int size)
        {
            byte[] result;
            // The thresholds match the encodings: under 32 fits in 5 low bits, under 8192 fits in
            // 5 + 8 bits, and larger sizes use four bytes. For example, CreateHeader(false, 300)
            // gives 32 + 1 = 33 and 300 & 255 = 44.
            if (size < 32)
            {
                result = new byte[1];

                if (bCompressed)
                    result[0] = 128;

                result[0] += (byte)size;
                return result;
            }

            if (size < 8192)
            {
                result = new byte[2];

                if (bCompressed)
                    result[0] = 128;

                result[0] += 32;
                result[0] += (byte)(size >> 8);
                result[1] = (byte)(size & 255);

                return result;
            }

            result = new byte[5];

            if (bCompressed)
                result[0] = 128;

            // 64 sets size-type 2; the length follows big-endian, as SizeFromHeader expects.
            result[0] += 64;
            result[1] = (byte)((size & 0xFF000000) >> 24);
            result[2] = (byte)((size & 0x00FF0000) >> 16);
            result[3] = (byte)((size & 0x0000FF00) >> 8);
            result[4] = (byte)(size & 0x000000FF);

            return result;
        }

        /// <summary>
        /// The target is flushed and closed only on explicit disposal. A pending chunk buffer goes
        /// back to the pool either way, even if closing the target throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && mTarget != null)
                {
                    mTarget.Flush();
                    mTarget.Close();
                }
            }
            finally
            {
                FreeBuffers();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Drained chunks already have Buffer set to null, so only a partly read chunk's buffer is
        /// returned here.
        /// </summary>
        void FreeBuffers()
        {
            if (mCurrentReadChunk == null)
                return;

            if (mCurrentReadChunk.Buffer == null)
                return;

            mBufferPool.ReturnBuffer(mCurrentReadChunk.Buffer);

            mCurrentReadChunk.Buffer = null;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }

        public override void Flush() { mTarget.Flush(); }
        
        /// <summary>
        /// The stream only moves forward; the chunk sizes on the wire differ from the bytes callers
        /// see, so length and position are not tracked.
        /// </summary>
        public override long Length { get { throw new System.NotImplementedException(); } }
        public override long Position
        {
            get { throw new System.NotImplementedException(); }
            set { throw new System.NotImplementedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin) { throw new System.NotImplementedException(); }
        public override void SetLength(long value) { throw new System.NotImplementedException(); }

        CurrentReadChunk mCurrentReadChunk;

        readonly Stream mTarget;
        readonly FlexibleBufferPool mBufferPool;

        System.Diagnostics.Stopwatch mCompressStopwatch = new System.Diagnostics.Stopwatch();
        System.Diagnostics.Stopwatch mUncompressStopwatch = new System.Diagnostics.Stopwatch();

        const int MB = 1024 * 1024;
    }
}
