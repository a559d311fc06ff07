using System;
using System.IO;

using Codice.Utils.Buffers;

namespace PlasticPipe
{
    /// <summary>
    /// Buffers reads and writes over a network stream with one buffer taken from a pool. The
    /// first half of the buffer holds read-ahead data, the second half pending writes, which go
    /// out on Flush or when the half is full. The buffer can be given back to the pool between
    /// requests (EnsureBufferReleased) and is taken again on demand.
    /// </summary>
    public class PlasticBufferedStream : Stream
    {
        public static PlasticBufferedStream WithBufferPool(
            Stream inner, FlexibleBufferPool bufferPool, int bufferSize)
        {
            return new PlasticBufferedStream(inner, bufferPool, bufferSize);
        }

        PlasticBufferedStream(Stream inner, FlexibleBufferPool bufferPool, int bufferSize)
        {
            mInner = inner;
            mBufferPool = bufferPool;
            mBufferSize = bufferSize;
        }

        public void EnsureBufferAllocated()
        {
            if (mBuffer != null)
                return;

            mBuffer = mBufferPool == null ?
                new byte[mBufferSize] :
                mBufferPool.TakeBufferUsingConfiguredWaitTime(mBufferSize);

            mHalf = mBuffer.Length / 2;
        }

        /// <summary>
        /// The buffer is kept while it holds data not yet read or written.
        /// </summary>
        public void EnsureBufferReleased()
        {
            if (mBuffer == null)
                return;

            if (GetBufferedBytesLeftToRead() > 0 || mWriteCount > 0)
                return;

            byte[] buffer = mBuffer;
            mBuffer = null;
            mReadPos = 0;
            mReadCount = 0;

            if (mBufferPool != null)
                mBufferPool.ReturnBuffer(buffer);
        }

        public int GetBufferedBytesLeftToRead()
        {
            return mReadCount - mReadPos;
        }

        /// <summary>
        /// Reads go straight to the inner stream, once the data already buffered is consumed.
        /// </summary>
        public void StopBuffering()
        {
            mbBufferingStopped = true;
        }

        public void StartBuffering()
        {
            mbBufferingStopped = false;
        }

        /// <summary>
        /// Drops pending writes and unread data, used when the connection is being closed.
        /// </summary>
        public void DiscardBufferedContent()
        {
            mWriteCount = 0;
            mReadPos = 0;
            mReadCount = 0;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;

            int left = GetBufferedBytesLeftToRead();

            if (left == 0)
            {
                if (mbBufferingStopped || count >= ReadHalfSize())
                    return mInner.Read(buffer, offset, count);

                EnsureBufferAllocated();
                mReadPos = 0;
                mReadCount = mInner.Read(mBuffer, 0, mHalf);
                left = mReadCount;

                if (left == 0)
                    return 0;
            }

            int toCopy = Math.Min(left, count);
            Buffer.BlockCopy(mBuffer, mReadPos, buffer, offset, toCopy);
            mReadPos += toCopy;
            return toCopy;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureBufferAllocated();

            int writeHalf = mBuffer.Length - mHalf;

            if (mWriteCount + count > writeHalf)
            {
                FlushWriteBuffer();

                if (count >= writeHalf)
                {
                    mInner.Write(buffer, offset, count);
                    return;
                }
            }

            Buffer.BlockCopy(buffer, offset, mBuffer, mHalf + mWriteCount, count);
            mWriteCount += count;
        }

        public override void Flush()
        {
            FlushWriteBuffer();
            mInner.Flush();
        }

        public override void Close()
        {
            try
            {
                FlushWriteBuffer();
            }
            catch (Exception)
            {
                // the connection may already be gone; nothing else to write
            }

            mWriteCount = 0;
            EnsureBufferReleased();
            mInner.Close();
            base.Close();
        }

        public override bool CanRead
        {
            get { return mInner.CanRead; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return mInner.CanWrite; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        int ReadHalfSize()
        {
            if (mBuffer != null)
                return mHalf;

            return mBufferSize / 2;
        }

        void FlushWriteBuffer()
        {
            if (mWriteCount == 0)
                return;

            int count = mWriteCount;
            mWriteCount = 0;
            mInner.Write(mBuffer, mHalf, count);
        }

        readonly Stream mInner;
        readonly FlexibleBufferPool mBufferPool;
        readonly int mBufferSize;

        byte[] mBuffer;
        int mHalf;
        int mReadPos;
        int mReadCount;
        int mWriteCount;
        bool mbBufferingStopped;
    }
}
