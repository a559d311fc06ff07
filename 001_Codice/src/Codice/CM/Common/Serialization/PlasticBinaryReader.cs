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
            mCounter = counter;
        }

        public Stream GetInnerStream()
        {
            return mCounter.Inner;
        }

        public int GetReadBytes()
        {
            return (int)mCounter.ReadBytes;
        }

        readonly ByteCountingStream mCounter;
    }
}
