/*
 * A growable in-memory Stream whose backing array is borrowed from a FlexibleBufferPool instead of
 * allocated directly. The constructor takes a first array from the pool. When a write or SetLength
 * goes past capacity, ExtendBuffer takes a larger array, copies the old contents across and gives
 * the old array back. mLength marks the valid data and mPosition the cursor, both inside mBuffer,
 * which is often longer than mLength because pooled arrays are rounded up. A null mBuffer is the
 * closed state that the members check, and GetInternalBuffer can hand ownership of the array to
 * the caller so that Dispose does not return it to the pool.
 */
using System;
using System.IO;

namespace Codice.Utils.Buffers
{
    public class BufferPoolMemoryStream : Stream
    {
        public BufferPoolMemoryStream(FlexibleBufferPool bufferPool, int initialSize)
        {
            // Zero or negative sizes fall back to 16 bytes, so the stream starts with a non-empty
            // array.
            if (initialSize <= 0)
            {
                initialSize = DEFAULT_INITIAL_SIZE;
            }

            mBufferPool = bufferPool;
            // The pool may hand back an array longer than requested, because sizes are rounded up
            // to a power of two, and a reused array can still hold an earlier user's bytes;
            // capacity is mBuffer.Length, not initialSize.
            mBuffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(initialSize);
        }

        public override bool CanRead
        {
            // All three capabilities become false once Dispose has set mBuffer to null.
            get { return mBuffer != null; }
        }

        public override bool CanSeek
        {
            get { return mBuffer != null; }
        }

        public override bool CanWrite
        {
            get { return mBuffer != null; }
        }

        public override long Length
        {
            get
            {
                if (mBuffer == null)
                {
                    throw BuildClosedStreamError();
                }
                return mLength;
            }
        }

        public override long Position
        {
            // The getter has no closed check and returns 0 after Dispose, because Dispose resets
            // mPosition.
            get { return mPosition; }
            set
            {
                if (value < 0)
                {
                    throw BuilNeedNotNegativeError("value");
                }

                if (mBuffer == null)
                {
                    throw BuildClosedStreamError();
                }

                // Positions past mLength are accepted here; a later Read returns 0 and a later
                // Write zero-fills the gap first.
                if (value >= Int32.MaxValue)
                {
                    throw BuildPositionTooBigError(value, "value");
                }

                mPosition = (int)value;
            }
        }

        public override void Flush()
        {
            // This is not needed - flushing is not needed when writing into a memory stream
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (mBuffer == null)
            {
                throw BuildClosedStreamError();
            }

            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (offset < 0)
            {
                throw BuilNeedNotNegativeError("offset");
            }

            if (count < 0)
            {
                throw BuilNeedNotNegativeError("count");
            }

            if (buffer.Length - offset < count)
            {
                throw BuildInvalidBufferOffsetLengthError();
            }

            // Only the bytes between the cursor and mLength can be read, so when the cursor is at
            // or past the end this is zero or negative and the method returns 0.
            int bytesToCopy = mLength - mPosition;
            if (bytesToCopy > count)
            {
                bytesToCopy = count;
            }

            if (bytesToCopy <= 0)
            {
                return 0;
            }

            // Copies of up to 32 bytes use the byte loop in CustomCopy, and larger ones use
            // Buffer.BlockCopy.
            if (bytesToCopy <= SMALL_BUFFER_BYTES_THRESHOLD)
            {
                CustomCopy(mBuffer, mPosition, buffer, offset, bytesToCopy);
            }
            else
            {
                Buffer.BlockCopy(mBuffer, mPosition, buffer, offset, bytesToCopy);
            }

            mPosition += bytesToCopy;

            return bytesToCopy;
        }

        public override int ReadByte()
        {
            if (mBuffer == null)
            {
                throw BuildClosedStreamError();
            }

            // -1 is the Stream convention for end of data.
            if (mPosition >= mLength)
                return -1;

            return mBuffer[mPosition++];
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (mBuffer == null)
            {
                throw BuildClosedStreamError();
            }

            // Only the upper bound is checked here; each origin case below rejects results that
            // land before zero.
            if (offset > int.MaxValue)
            {
                throw BuildPositionTooBigError(offset, "offset");
            }

            switch (origin)
            {
                case SeekOrigin.Begin:
                    if (offset < 0)
                    {
                        throw BuildIoSeekBeforeBeginError();
                    }
                    mPosition = (int)offset;
                    break;
                case SeekOrigin.Current:
                    // The sum is unchecked, so the result is tested for a negative value. Example:
                    // mPosition 10 with offset -4 gives 6, and offset -12 gives -2, which throws.
                    int tempPosition = unchecked(mPosition + (int)offset);
                    if (tempPosition < 0)
                    {
                        throw BuildIoSeekBeforeBeginError();
                    }
                    mPosition = tempPosition;
                    break;
                case SeekOrigin.End:
                    // Relative to mLength, not to the array size; for example mLength 100 with
                    // offset -10 gives position 90.
                    tempPosition = unchecked(mLength + (int)offset);
                    if (tempPosition < 0)
                    {
                        throw BuildIoSeekBeforeBeginError();
                    }
                    mPosition = tempPosition;
                    break;
                default:
                    throw new ArgumentException("Invalid seek origin.", "origin");
            }

            return mPosition;
        }

        public override void SetLength(long value)
        {
            if (mBuffer == null)
            {
                throw BuildClosedStreamError();
            }

            if (value < 0 || value > Int32.MaxValue)
            {
                throw new ArgumentOutOfRangeException("value", @"BufferedMemoryStream length must be non-negative and less than 2^31 - 1");
            }

            int newLength = (int)value;
            // Growing past capacity first swaps in a larger pooled array.
            if (value > mBuffer.Length)
            {
                ExtendBuffer(newLength);
            }

            // Bytes between the old and the new length can hold stale data from a reused pooled
            // array, so they are cleared before they become part of the stream. Example: mLength
            // 10 and value 20 clears indexes 10 to 19.
            if (newLength > mLength)
            {
                Array.Clear(mBuffer, mLength, newLength - mLength);
            }

            // Shrinking pulls a cursor that now lies past the end back to the new end.
            if (mPosition > newLength)
            {
                mPosition = newLength;
            }

            mLength = newLength;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (mBuffer == null)
            {
                throw BuildClosedStreamError();
            }

            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (offset < 0)
            {
                throw BuilNeedNotNegativeError("offset");
            }

            if (count < 0)
            {
                throw BuilNeedNotNegativeError("count");
            }

            if (buffer.Length - offset < count)
            {
                throw BuildInvalidBufferOffsetLengthError();
            }

            // End of the written range; a sum above int.MaxValue wraps to a negative value, and
            // the next check turns that into an IOException.
            int neededBytesInBuffer = mPosition + count;
            if (neededBytesInBuffer < 0)  // overflow check
            {
                throw BuildStreamTooLongError();
            }

            // Only writes that reach past mLength change the length; overwrites inside the current
            // data leave it as it is.
            if (neededBytesInBuffer > mLength)
            {
                if (neededBytesInBuffer > mBuffer.Length)
                {
                    ExtendBuffer(neededBytesInBuffer);
                }

                // When the cursor was placed past the end, the gap is zeroed so stale pool data
                // never shows up in the stream. Example: mLength 10, mPosition 15 and count 3
                // clear indexes 10 to 14, and mLength becomes 18.
                if (mLength < mPosition)
                {
                    Array.Clear(mBuffer, mLength, mPosition - mLength);
                }

                mLength = neededBytesInBuffer;
            }

            if (count <= SMALL_BUFFER_BYTES_THRESHOLD)
            {
                CustomCopy(buffer, offset, mBuffer, mPosition, count);
            }
            else
            {
                Buffer.BlockCopy(buffer, offset, mBuffer, mPosition, count);
            }

            // The cursor ends just after the written bytes.
            mPosition = neededBytesInBuffer;
        }

        public override void WriteByte(byte value)
        {
            if (mBuffer == null)
            {
                throw BuildClosedStreamError();
            }

            // Same growth and gap-clearing steps as Write, for a single byte.
            if (mPosition >= mLength)
            {
                int newLength = mPosition + 1;
                if (newLength < 0)
                {
                    throw BuildStreamTooLongError();
                }

                if (newLength > mBuffer.Length)
                {
                    ExtendBuffer(newLength);
                }

                if (mLength < mPosition)
                {
                    Array.Clear(mBuffer, mLength, mPosition - mLength);
                }

                mLength = newLength;
            }

            mBuffer[mPosition++] = value;
        }

        /// <summary>
        /// Returns the live array itself, which is usually longer than Length, so callers must
        /// bound their reads by Length. Passing false means Dispose no longer returns this array to
        /// the pool, so the caller owns it. A later ExtendBuffer still copies from that array but
        /// leaves it with the caller and marks the new array as owned by the stream.
        /// </summary>
        public byte[] GetInternalBuffer(bool bReleaseBufferOnClose)
        {
            if (mBuffer == null)
            {
                throw BuildClosedStreamError();
            }
            mbReleaseBuffer = bReleaseBufferOnClose;
            return mBuffer;
        }

        public byte[] GetContentCopy()
        {
            if (mBuffer == null)
            {
                throw BuildClosedStreamError();
            }

            // Only the first mLength bytes are copied, into a fresh array that does not come from
            // the pool.
            byte[] result = new byte[mLength];
            Buffer.BlockCopy(mBuffer, 0, result, 0, mLength);
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // A second Dispose finds mBuffer null and only runs the base call.
                if (mBuffer == null)
                {
                    return;
                }

                if (mbReleaseBuffer)
                {
                    // The array is returned only while this stream still owns it; see
                    // GetInternalBuffer.
                    mBufferPool.ReturnBuffer(mBuffer);
                }

                mBuffer = null;
                mLength = 0;
                mPosition = 0;
            }
            finally
            {
                // base.Dispose runs even if returning the buffer throws.
                base.Dispose(disposing);
            }
        }

        private void ExtendBuffer(int newMinSize)
        {
            // Capacity at least doubles, so a run of small writes causes few reallocations.
            // Example: a 16-byte array and a write that needs 20 bytes ask the pool for 32.
            newMinSize = Math.Max(newMinSize, mBuffer.Length * 2);
            byte[] newBuffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(newMinSize);
            try
            {
                // The whole old array is copied, not just mLength bytes; the new array's tail
                // keeps whatever the pool left there, and the zero-fill in SetLength, Write and
                // WriteByte covers it.
                Buffer.BlockCopy(mBuffer, 0, newBuffer, 0, mBuffer.Length);
                if (mbReleaseBuffer)
                {
                    mBufferPool.ReturnBuffer(mBuffer);
                }

                // The new array came from the pool, so the stream owns it even after an earlier
                // GetInternalBuffer(false).
                mbReleaseBuffer = true;
                mBuffer = newBuffer;
            }
            catch
            {
                // Failed to extend the buffer, returning new buffer to the pool
                mBufferPool.ReturnBuffer(newBuffer);
                // The pooled replacement goes back to the pool before the exception propagates,
                // and mBuffer is still the old array.
                throw;
            }
        }

        /// <summary>
        /// Copies from the last byte down to the first by counting count down to zero.
        /// </summary>
        private static void CustomCopy(byte[] srcBuffer, int srcOffset, byte[] dstBuffer, int dstOffset, int count)
        {
            while (--count >= 0)
            {
                dstBuffer[dstOffset + count] = srcBuffer[srcOffset + count];
            }
        }

        private static Exception BuilNeedNotNegativeError(string paramName)
        {
            throw new ArgumentException("Non-negative number required.", paramName);
        }

        private static ArgumentException BuildPositionTooBigError(long position, string paramName)
        {
            return new ArgumentException(string.Format("Position ({0}) must be less than 2^31 - 1.", position), paramName);
        }

        private static ArgumentException BuildInvalidBufferOffsetLengthError()
        {
            return new ArgumentException("Offset and length were out of bounds for the array or "
                + "count is greater than the number of elements from index to the end of the source collection.");
        }

        private static IOException BuildIoSeekBeforeBeginError()
        {
            return new IOException("An attempt was made to move the position before the beginning of the stream.");
        }

        private static IOException BuildStreamTooLongError()
        {
            return new IOException("Stream was too long");
        }

        /// <summary>
        /// ObjectDisposedException is the error for any operation on a closed stream.
        /// </summary>
        private static Exception BuildClosedStreamError()
        {
            return new ObjectDisposedException("Cannot access a closed stream");
        }

        /// <summary>
        /// Null once the stream is closed; the members test this field to detect the closed state.
        /// </summary>
        private byte[] mBuffer;
        /// <summary>
        /// Number of valid bytes, never larger than mBuffer.Length, because every growth path
        /// extends the array first.
        /// </summary>
        private int mLength;
        /// <summary>
        /// Cursor; it can lie past mLength after Seek or after setting Position.
        /// </summary>
        private int mPosition;

        private FlexibleBufferPool mBufferPool;
        /// <summary>
        /// Decides whether Dispose and ExtendBuffer hand mBuffer back to the pool; only
        /// GetInternalBuffer and ExtendBuffer change it.
        /// </summary>
        private bool mbReleaseBuffer = true;

        private const int DEFAULT_INITIAL_SIZE = 16;
        /// <summary>
        /// Copies at or below this byte count use CustomCopy instead of Buffer.BlockCopy.
        /// </summary>
        private const int SMALL_BUFFER_BYTES_THRESHOLD = 32;
    }
}
