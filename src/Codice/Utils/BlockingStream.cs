/*
 * Passes bytes from a writing thread to a reading one through a queue of chunks guarded by mLock.
 * Write stores a copy of each block and pulses the lock. Read waits on the lock until a chunk is
 * queued or end of stream is set, then copies from the front chunk and records in mChunkOffset how
 * far it got. Chunks still queued when SetEndOfStream is called are read before Read returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Codice.Utils
{
    /// <summary>
    /// An in-memory pipe between two threads: one writes, the other reads. Read waits until
    /// there is data or SetEndOfStream has been called, and then returns 0.
    /// </summary>
    public class BlockingStream : Stream
    {
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public void SetEndOfStream()
        {
            lock (mLock)
            {
                mbEndOfStream = true;
                Monitor.PulseAll(mLock);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // An empty chunk would make Read return 0, which callers take as the end of the
            // stream.
            if (count == 0)
                return;

            // The copy lets the caller reuse its buffer as soon as Write returns.
            byte[] chunk = new byte[count];
            Buffer.BlockCopy(buffer, offset, chunk, 0, count);

            lock (mLock)
            {
                mChunks.Enqueue(chunk);
                Monitor.PulseAll(mLock);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;

            lock (mLock)
            {
                // This is a loop because another reader may take the chunk between the pulse and
                // this wake-up.
                while (mChunks.Count == 0 && !mbEndOfStream)
                    Monitor.Wait(mLock);

                if (mChunks.Count == 0)
                    return 0;

                byte[] chunk = mChunks.Peek();
                // A read never crosses chunks: with a 10-byte chunk at offset 6 and a count of 8,
                // it returns 4 bytes and dequeues the chunk.
                int read = Math.Min(count, chunk.Length - mChunkOffset);

                Buffer.BlockCopy(chunk, mChunkOffset, buffer, offset, read);
                mChunkOffset += read;

                if (mChunkOffset == chunk.Length)
                {
                    mChunks.Dequeue();
                    mChunkOffset = 0;
                }

                return read;
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        readonly object mLock = new object();
        readonly Queue<byte[]> mChunks = new Queue<byte[]>();
        int mChunkOffset;
        bool mbEndOfStream;
    }
}
