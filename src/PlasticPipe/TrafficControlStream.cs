/*
 * Wraps another stream so that bytes read or written through its read and write overloads are
 * counted and the time spent inside those calls is measured, while seeking, length, flushing and
 * timeouts pass straight through to the inner stream. Each of those overloads starts the matching
 * stopwatch, calls the inner stream, adds the bytes actually moved to a running total and stops
 * the stopwatch, so the totals accumulate over the life of the wrapper. Buffer writes are cut into
 * pieces of at most WRITE_CHUNK_SIZE bytes before they reach the inner stream. The internal
 * getters expose the totals, and Traffic is a plain pair of sent and received byte counts.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PlasticPipe
{
    public struct Traffic
    {
        public long SentBytes;
        public long RecvBytes;

        public Traffic(long sent, long recv)
        {
            SentBytes = sent;
            RecvBytes = recv;
        }
    }

    public class TrafficControlStream : Stream
    {
        internal long GetWrittenBytes()
        {
            return mWritten;
        }

        internal long GetReadBytes()
        {
            return mRead;
        }

        /// <summary>
        /// A Stopwatch resumes on each Start, so this is the sum in milliseconds of every timed
        /// write since construction, not the duration of the last call.
        /// </summary>
        internal long GetWriteTime()
        {
            return mWriteStopwatch.ElapsedMilliseconds;
        }

        internal long GetReadTime()
        {
            return mReadStopwatch.ElapsedMilliseconds;
        }

        public override bool CanRead
        {
            get
            {
                return mInnerStream.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return mInnerStream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return mInnerStream.CanWrite;
            }
        }

        public override bool CanTimeout
        {
            get
            {
                return mInnerStream.CanTimeout;
            }
        }

        public override int ReadTimeout
        {
            get
            {
                return mInnerStream.ReadTimeout;
            }
            set
            {
                mInnerStream.ReadTimeout = value;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                return mInnerStream.WriteTimeout;
            }
            set
            {
                mInnerStream.WriteTimeout = value;
            }
        }

        public override void Flush()
        {
            mInnerStream.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
            => mInnerStream.FlushAsync(cancellationToken);

        public override long Length
        {
            get
            {
                return mInnerStream.Length;
            }
        }

        public override long Position
        {
            get
            {
                return mInnerStream.Position;
            }
            set
            {
                mInnerStream.Position = value;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return mInnerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            mInnerStream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            mReadStopwatch.Start();

            int result = mInnerStream.Read(buffer, offset, count);
            // Adds the count the inner stream returned, which can be less than the requested count
            // and is 0 at end of stream.
            mRead += result;

            mReadStopwatch.Stop();

            return result;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mWriteStopwatch.Start();

            const int CHUNK_SIZE = WRITE_CHUNK_SIZE;

            int remaining = CHUNK_SIZE;

            // A write shorter than one chunk goes out in a single call; anything of
            // WRITE_CHUNK_SIZE or more is split. For a count of 1,200,000 the loop writes 512,000,
            // then 512,000, then, since 1,024,000 + 512,000 reaches the count, the last 176,000
            // bytes.
            if (count < remaining)
            {
                mInnerStream.Write(buffer, offset, count);
                mWritten += count;
            }
            else
            {
                int pos = 0;
                while (pos < count)
                {
                    // Shrinks the final piece to what is left; a count of exactly 512,000 takes
                    // this branch at once and becomes one write of the whole buffer.
                    if (pos + remaining >= count)
                        remaining = count - pos;

                    // pos is relative to the caller's offset, so each piece starts at offset + pos
                    // in the array.
                    mInnerStream.Write(buffer, pos + offset, remaining);
                    mWritten += remaining;

                    pos += remaining;
                }
            }

            mWriteStopwatch.Stop();
        }

        public override int Read(System.Span<byte> buffer)
        {
            mReadStopwatch.Start();

            int result = mInnerStream.Read(buffer);
            mRead += result;

            mReadStopwatch.Stop();

            return result;
        }

        public override void Write(System.ReadOnlySpan<byte> buffer)
        {
            mWriteStopwatch.Start();

            const int CHUNK_SIZE = WRITE_CHUNK_SIZE;

            int pos = 0;
            // A do-while body runs once even for an empty span, making one zero-length write to
            // the inner stream and adding 0 to the total.
            do
            {
                int chunk = System.Math.Min(CHUNK_SIZE, buffer.Length - pos);
                mInnerStream.Write(buffer.Slice(pos, chunk));
                mWritten += chunk;
                pos += chunk;
            }
            while (pos < buffer.Length);

            mWriteStopwatch.Stop();
        }

        public override int ReadByte()
        {
            mReadStopwatch.Start();

            int result = mInnerStream.ReadByte();
            // -1 marks end of stream and is not counted as a byte.
            if (result != -1)
                mRead++;

            mReadStopwatch.Stop();

            return result;
        }

        public override void WriteByte(byte value)
        {
            mWriteStopwatch.Start();

            mInnerStream.WriteByte(value);
            mWritten++;

            mWriteStopwatch.Stop();
        }

        public override Task<int> ReadAsync(
            byte[] buffer,
            int offset,
            int count,
            CancellationToken cancellationToken)
        {
            // Array-based calls are wrapped as Memory so that counting and timing are done only in
            // the Memory overload.
            return ReadAsync(
                new Memory<byte>(buffer, offset, count),
                cancellationToken).AsTask();
        }

        public override async ValueTask<int> ReadAsync(
            Memory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            // The stopwatch keeps running while the inner read is awaited, so the total includes
            // waiting time; the finally block stops it even when the read throws or is cancelled,
            // in which case no bytes are added.
            mReadStopwatch.Start();

            try
            {
                int result = await mInnerStream.ReadAsync(buffer, cancellationToken)
                    .ConfigureAwait(false);

                mRead += result;
                return result;
            }
            finally
            {
                mReadStopwatch.Stop();
            }
        }

        public override Task WriteAsync(
            byte[] buffer,
            int offset,
            int count,
            CancellationToken cancellationToken)
        {
            return WriteAsync(
                new ReadOnlyMemory<byte>(buffer, offset, count),
                cancellationToken).AsTask();
        }

        public override async ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            mWriteStopwatch.Start();

            try
            {
                const int CHUNK_SIZE = WRITE_CHUNK_SIZE;

                int pos = 0;
                do
                {
                    int chunk = System.Math.Min(CHUNK_SIZE, buffer.Length - pos);

                    // Each piece is awaited before the next is sliced, so pieces reach the inner
                    // stream in order and, if a write throws, mWritten holds only the pieces
                    // already written.
                    await mInnerStream
                        .WriteAsync(buffer.Slice(pos, chunk), cancellationToken)
                        .ConfigureAwait(false);

                    mWritten += chunk;
                    pos += chunk;
                }
                while (pos < buffer.Length);
            }
            finally
            {
                mWriteStopwatch.Stop();
            }
        }

        Stream mInnerStream;
        long mRead;
        long mWritten;

        /// <summary>
        /// Largest number of bytes handed to the inner stream in one call by the buffer write
        /// overloads.
        /// </summary>
        const int WRITE_CHUNK_SIZE = 512000;

        readonly Stopwatch mReadStopwatch = new Stopwatch();
        readonly Stopwatch mWriteStopwatch = new Stopwatch();

        /// <summary>
        /// All reads, writes and settings are forwarded to the given stream; both byte counters and
        /// both stopwatches start at zero.
        /// </summary>
        public TrafficControlStream(Stream inner)
        {
            mInnerStream = inner;
        }
    }
}
