/*
 * Wraps a stream, passing every member through to it while keeping running totals of bytes read
 * and written, which PlasticBinaryWriter reports through GetWrittenBytes. Reads add what the inner
 * stream actually returned, and writes add what was handed in once the inner call returns.
 * Seeking, positioning and length changes leave both totals alone. Disposing closes the inner
 * stream unless it was built, or later set, to leave it open.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Forwards every call to the inner stream and counts the bytes read and written
    /// through it, so PlasticBinaryReader/Writer can tell their traffic.
    /// </summary>
    internal class ByteCountingStream : Stream
    {
        /// <summary>
        /// bLeaveOpen decides whether Dispose also disposes the inner stream; the LeaveOpen setter
        /// can change it later.
        /// </summary>
        internal ByteCountingStream(Stream inner, bool bLeaveOpen)
        {
            mInner = inner;
            mbLeaveOpen = bLeaveOpen;
        }

        internal Stream Inner
        {
            get { return mInner; }
        }

        internal long ReadBytes
        {
            get { return mReadBytes; }
        }

        internal long WrittenBytes
        {
            get { return mWrittenBytes; }
        }

        public override bool CanRead { get { return mInner.CanRead; } }
        public override bool CanSeek { get { return mInner.CanSeek; } }
        public override bool CanWrite { get { return mInner.CanWrite; } }
        public override bool CanTimeout { get { return mInner.CanTimeout; } }
        public override long Length { get { return mInner.Length; } }

        public override long Position
        {
            get { return mInner.Position; }
            set { mInner.Position = value; }
        }

        public override int ReadTimeout
        {
            get { return mInner.ReadTimeout; }
            set { mInner.ReadTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return mInner.WriteTimeout; }
            set { mInner.WriteTimeout = value; }
        }

        public override void Flush()
        {
            mInner.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return mInner.FlushAsync(cancellationToken);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = mInner.Read(buffer, offset, count);
            // Adds the count the inner stream returned, which can be less than count and is 0 at
            // end of stream.
            mReadBytes += read;
            return read;
        }

        public override int Read(Span<byte> buffer)
        {
            int read = mInner.Read(buffer);
            mReadBytes += read;
            return read;
        }

        public override int ReadByte()
        {
            int result = mInner.ReadByte();
            // -1 marks end of stream and is not a byte, so it is not counted.
            if (result != -1)
                mReadBytes++;
            return result;
        }

        public override async Task<int> ReadAsync(
            byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            int read = await mInner.ReadAsync(buffer, offset, count, cancellationToken);
            // Counted only after the inner read completes; a cancelled or failed read throws
            // before this and adds nothing.
            mReadBytes += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mInner.Write(buffer, offset, count);
            // Counted after the inner write returns, so a write that throws adds nothing.
            mWrittenBytes += count;
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            mInner.Write(buffer);
            mWrittenBytes += buffer.Length;
        }

        public override void WriteByte(byte value)
        {
            mInner.WriteByte(value);
            mWrittenBytes++;
        }

        public override async Task WriteAsync(
            byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await mInner.WriteAsync(buffer, offset, count, cancellationToken);
            mWrittenBytes += count;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return mInner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            mInner.SetLength(value);
        }

        protected override void Dispose(bool disposing)
        {
            // Only an explicit dispose with leave-open off closes the inner stream; a call with
            // disposing false never touches it.
            if (disposing && !mbLeaveOpen)
                mInner.Dispose();

            base.Dispose(disposing);
        }

        readonly Stream mInner;
        /// <summary>
        /// Set-only; lets the owner decide after construction whether disposing this stream also
        /// disposes the inner one.
        /// </summary>
        internal bool LeaveOpen
        {
            set { mbLeaveOpen = value; }
        }

        bool mbLeaveOpen;
        long mReadBytes;
        long mWrittenBytes;
    }
}
