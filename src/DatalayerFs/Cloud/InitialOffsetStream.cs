/*
 * Wraps a stream so that a fixed byte offset in it appears as position zero. Length, Position,
 * begin-relative seeks and SetLength are shifted by the offset. Reads, writes and Flush pass
 * straight through at the inner stream's current position. Build moves the inner stream up to the
 * offset when it is behind it. Close closes the inner stream unless the caller asked to keep it
 * open.
 */
using System.IO;

namespace DatalayerFs.Cloud
{
    public class InitialOffsetStream : Stream
    {
        private readonly Stream mStream;
        private readonly long mOffset;
        private readonly bool mbCloseInnerStream;

        private InitialOffsetStream(Stream stream, long beginningOffset, bool bCloseInnerStream)
        {
            mStream = stream;
            mOffset = beginningOffset;
            mbCloseInnerStream = bCloseInnerStream;
        }

        public static InitialOffsetStream Build(Stream stream, long offset)
        {
            return Build(stream, offset, true);
        }

        public static InitialOffsetStream Build(Stream stream, long offset, bool bCloseInnerStream)
        {
            // A position already past the offset is kept. For example, with offset 25 and inner
            // position 10, the stream seeks to 25, which reports as Position 0.
            if (stream.Position < offset)
                stream.Seek(offset, SeekOrigin.Begin);

            return new InitialOffsetStream(stream, offset, bCloseInnerStream);
        }

        public override bool CanRead { get { return mStream.CanRead; } }
        public override bool CanSeek { get { return mStream.CanSeek; } }
        public override bool CanWrite { get { return mStream.CanWrite; } }

        /// <summary>
        /// For example, an inner length of 125 with offset 25 reports a length of 100.
        /// </summary>
        public override long Length { get { return mStream.Length - mOffset; }}
        public override long Position { get { return mStream.Position - mOffset; }
            set { mStream.Seek(value + mOffset, SeekOrigin.Begin); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (origin == SeekOrigin.Begin)
                return mStream.Seek(offset + mOffset, origin);

            // Current- and End-relative seeks go to the inner stream unchanged. Only if the result
            // lands before the offset is the seek repeated with the offset added.
            long result = mStream.Seek(offset, origin);

            if (mStream.Position >= mOffset)
                return result;

            return mStream.Seek(mOffset + offset, origin);
        }

        public override void SetLength(long value)
        {
            // The value counts from the offset, so the inner stream becomes value plus offset
            // bytes long.
            mStream.SetLength(value + mOffset);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return mStream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            mStream.Flush();
        }

        /// <summary>
        /// Stream.Dispose calls Close, so disposing the wrapper also leaves a kept inner stream
        /// open.
        /// </summary>
        public override void Close()
        {
            if (!mbCloseInnerStream)
                return;

            mStream.Close();
        }
    }
}
