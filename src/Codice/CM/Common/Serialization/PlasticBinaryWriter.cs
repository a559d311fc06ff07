/*
 * Extends BinaryWriter by routing all output through a ByteCountingStream, so GetWrittenBytes can
 * report the traffic, while GetInnerStream, Position and Seek work on the wrapped stream directly.
 * The Write* methods only forward to BinaryWriter.Write overloads, so pairs such as WriteInt and
 * WriteInt32, or WriteLong and WriteInt64, produce identical bytes.
 */
using System;
using System.IO;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// BinaryWriter used by every serializer of the protocol and the storage, with
    /// typed Write* names; it keeps the stream it was built on and counts the bytes
    /// written through it.
    /// </summary>
    public class PlasticBinaryWriter : BinaryWriter
    {
        /// <summary>
        /// UTF-8 without a byte order mark, set to throw on strings that cannot be encoded, such as
        /// lone surrogates.
        /// </summary>
        public PlasticBinaryWriter(Stream output)
            : this(output, new UTF8Encoding(false, true), false)
        {
        }

        public PlasticBinaryWriter(Stream output, Encoding encoding)
            : this(output, encoding, false)
        {
        }

        public PlasticBinaryWriter(Stream output, Encoding encoding, bool leaveOpen)
            : this(new ByteCountingStream(output, leaveOpen), encoding)
        {
        }

        /// <summary>
        /// The base is told to close its stream, which is the counter; whether the caller's stream
        /// closes too depends on the counter's leave-open flag.
        /// </summary>
        PlasticBinaryWriter(ByteCountingStream counter, Encoding encoding)
            : base(counter, encoding, false)
        {
            mCounter = counter;
        }

        public Stream GetInnerStream()
        {
            return mCounter.Inner;
        }

        public int GetWrittenBytes()
        {
            // Cast to int, so the value only holds for totals up to Int32.MaxValue bytes.
            return (int)mCounter.WrittenBytes;
        }

        public long Position
        {
            get { return mCounter.Inner.Position; }
            set { mCounter.Inner.Position = value; }
        }

        public long Seek(long offset, SeekOrigin origin)
        {
            // Flushes first so everything written so far reaches the stream before the position
            // moves.
            Flush();
            return mCounter.Inner.Seek(offset, origin);
        }

        /// <summary>
        /// Writes out what is pending, down to the disk when it is a file, and closes.
        /// </summary>
        public void CloseFile()
        {
            Flush();

            // Flush(true) also asks the operating system to write its buffers to disk, which only
            // a FileStream offers here.
            FileStream fileStream = mCounter.Inner as FileStream;
            if (fileStream != null)
                fileStream.Flush(true);

            Close();
        }

        public void WriteInt64(long value)
        {
            Write(value);
        }

        public void WriteUInt64(ulong value)
        {
            Write(value);
        }

        public void WriteLong(long value)
        {
            Write(value);
        }

        public void WriteUlong(ulong value)
        {
            Write(value);
        }

        public void WriteInt(int value)
        {
            Write(value);
        }

        public void WriteShort(short value)
        {
            Write(value);
        }

        public void WriteInt32(int value)
        {
            Write(value);
        }

        public void WriteUInt32(uint value)
        {
            Write(value);
        }

        public void WriteInt16(short value)
        {
            Write(value);
        }

        public void WriteUInt16(ushort value)
        {
            Write(value);
        }

        public void WriteByte(byte value)
        {
            Write(value);
        }

        public void WriteBool(bool value)
        {
            Write(value);
        }

        public void WriteString(string value)
        {
            // Length-prefixed and encoded with the encoding chosen at construction; null throws.
            Write(value);
        }

        public void WriteBytes(byte[] buffer)
        {
            // Raw bytes with no length prefix, so the reader must already know the count.
            Write(buffer);
        }

        public void WriteBytes(ReadOnlySpan<byte> buffer)
        {
            Write(buffer);
        }

        public void WriteBytes(byte[] buffer, int index, int count)
        {
            Write(buffer, index, count);
        }

        readonly ByteCountingStream mCounter;
    }
}
