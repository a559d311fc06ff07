/*
 * Wraps BinaryReader around a ByteCountingStream, so every read goes through the counter, and
 * rethrows each EndOfStreamException from a read as EofException. All public constructors lead to
 * the private one, which keeps the counter. GetReadBytes, Position, Seek and GetInnerStream use
 * that counter and the stream it wraps. The base reader gets leaveOpen false, so closing the
 * reader disposes the counter; Close(bool) sets the counter's LeaveOpen first.
 */
using System;
using System.IO;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// BinaryReader used by every serializer of the protocol and the storage; it
    /// keeps the stream it was built on and counts the bytes read through it.
    /// </summary>
    public class PlasticBinaryReader : BinaryReader
    {
        /// <summary>
        /// UTF8Encoding(false, true) writes no byte-order mark and throws on invalid byte sequences
        /// instead of substituting characters.
        /// </summary>
        public PlasticBinaryReader(Stream input)
            : this(input, new UTF8Encoding(false, true), false)
        {
        }

        public PlasticBinaryReader(Stream input, Encoding encoding)
            : this(input, encoding, false)
        {
        }

        public PlasticBinaryReader(Stream input, Encoding encoding, bool leaveOpen)
            : this(new ByteCountingStream(input, leaveOpen), encoding)
        {
        }

        PlasticBinaryReader(ByteCountingStream counter, Encoding encoding)
            : base(counter, encoding, false)
        {
            // BaseStream here is the counter, so this field is how the reader reaches both the
            // count and the wrapped stream.
            mCounter = counter;
        }

        /// <summary>
        /// Closes the reader; with bLeaveStreamOpen the stream it reads stays open for its owner.
        /// </summary>
        public void Close(bool bLeaveStreamOpen)
        {
            // This has to happen before Close(), because Close() disposes the counter.
            if (bLeaveStreamOpen)
                mCounter.LeaveOpen = true;

            Close();
        }

        public Stream GetInnerStream()
        {
            return mCounter.Inner;
        }

        public int GetReadBytes()
        {
            // The count is cast to int, so past int.MaxValue bytes it wraps under the default
            // unchecked context.
            return (int)mCounter.ReadBytes;
        }

        public long Position
        {
            // Position and Seek act on the inner stream directly and do not go through the
            // counter.
            get { return mCounter.Inner.Position; }
            set { mCounter.Inner.Position = value; }
        }

        public long Seek(long offset, SeekOrigin origin)
        {
            return mCounter.Inner.Seek(offset, origin);
        }

        public override bool ReadBoolean()
        {
            try { return base.ReadBoolean(); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        public override byte ReadByte()
        {
            try { return base.ReadByte(); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        public override byte[] ReadBytes(int count)
        {
            // At the end of the stream, base.ReadBytes returns a shorter array instead of
            // throwing, so callers must compare the length with count.
            try { return base.ReadBytes(count); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        /// <summary>
        /// Reads exactly count bytes into buffer from index on, the counterpart of
        /// PlasticBinaryWriter.WriteBytes(buffer, index, count).
        /// </summary>
        public void ReadBytes(byte[] buffer, int index, int count)
        {
            // ReadExactly throws EndOfStreamException when the stream ends before count bytes
            // arrive. It reads through BaseStream, so these bytes are counted too.
            try { BaseStream.ReadExactly(buffer, index, count); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        public override short ReadInt16()
        {
            try { return base.ReadInt16(); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        public override ushort ReadUInt16()
        {
            try { return base.ReadUInt16(); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        public override int ReadInt32()
        {
            try { return base.ReadInt32(); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        public override uint ReadUInt32()
        {
            try { return base.ReadUInt32(); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        public override long ReadInt64()
        {
            try { return base.ReadInt64(); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        public override ulong ReadUInt64()
        {
            try { return base.ReadUInt64(); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        public override string ReadString()
        {
            try { return base.ReadString(); }
            catch (EndOfStreamException ex) { throw new EofException(ex); }
        }

        /// <summary>
        /// The stream ended before what was being read, for example because the peer
        /// closed the connection.
        /// </summary>
        public class EofException : EndOfStreamException
        {
            /// <summary>
            /// The base message and the original exception are kept, and EofException derives from
            /// EndOfStreamException, so existing catch blocks for EndOfStreamException still handle
            /// it.
            /// </summary>
            public EofException(EndOfStreamException inner)
                : base(inner.Message, inner)
            {
            }
        }

        readonly ByteCountingStream mCounter;
    }
}
