/*
 * Base for objects sent through .NET ISerializable under a single "data" entry. GetObjectData has
 * the subclass write itself to a memory stream and stores those bytes, compressed through the
 * shared Compression when CompressData is set; in sink mode it stores null instead. The protected
 * constructor reads the entry back, uncompresses marked data and calls Deserialize, passing null
 * when the entry is null. Because that constructor calls the abstract Deserialize, the override
 * runs before any derived constructor body.
 */
using System;
using System.Runtime.Serialization;

using PlasticPipe5.Codice.LogWrapper;
using System.Text;
using System.IO;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    [Serializable]
    public abstract class SerializationBase : ISerializable
    {
        const string SERIALIZATION_INFO_NAME_VALUE = "data";

        protected static readonly ILog mLog = LogManager.GetLogger("Serialization");

        static Compression mCompressor = new Compression();

        public static bool CompressData = true;

        /// <summary>
        /// Read once per instance by the public constructor, so changing it affects only objects
        /// created afterwards.
        /// </summary>
        public static bool SinkSerialization = false;

        public abstract void Serialize(PlasticBinaryWriter writer);
        public abstract void Deserialize(PlasticBinaryReader reader);

        public SerializationBase()
        {
            mbSerializeOnSink = SinkSerialization;
        }

        [System.Security.Permissions.SecurityPermissionAttribute(
            System.Security.Permissions.SecurityAction.Demand,
            SerializationFormatter = true)]
                public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Sink mode stores null, which the receiving constructor turns into Deserialize(null).
            if (mbSerializeOnSink)
            {
                info.AddValue(SERIALIZATION_INFO_NAME_VALUE, null);
                return;
            }

            using(MemoryStream ms = new MemoryStream())
            {
                PlasticBinaryWriter writer =
                    new PlasticBinaryWriter(ms, System.Text.Encoding.Unicode);

                Serialize(writer);

                // Nothing was written, so the stream's buffer is stored without compressing.
                if (ms.Position == 0)
                {
                    info.AddValue(SERIALIZATION_INFO_NAME_VALUE, ms.GetBuffer());
                    return;
                }

                byte[] toSend = null;

                if (CompressData)
                {
                    // GetBuffer can be longer than the written data, so Position is passed as the
                    // length.
                    toSend = mCompressor.Compress(
                        ms.GetBuffer(), ms.Position);
                }
                else
                {
                    toSend = new byte[ms.Position];
                    // Copies exactly Position bytes to drop the stream's unused capacity.
                    Buffer.BlockCopy(ms.GetBuffer(), 0, toSend, 0, toSend.Length);
                }

                info.AddValue(SERIALIZATION_INFO_NAME_VALUE, toSend);
            }
        }

        protected bool mbSerializeOnSink = false;

        protected SerializationBase(SerializationInfo info, StreamingContext context)
        {
            byte[] data = (byte[])info.GetValue(
                SERIALIZATION_INFO_NAME_VALUE, typeof(byte[]));

            if (data == null)
            {
                Deserialize(null);
                return;
            }

            byte[] uncompressedData;
            int uncompressedLen;

            // Unmarked data comes back unchanged with false, so plain payloads are read directly.
            bool bBufferLoaned = mCompressor.Uncompress(
                data, data.Length, true,
                out uncompressedData, out uncompressedLen);

            try
            {
                using(MemoryStream ms = new MemoryStream(uncompressedData))
                {
                    PlasticBinaryReader reader =
                        new PlasticBinaryReader(ms, System.Text.Encoding.Unicode);

                    // Skips Deserialize when the stream has nothing to read.
                    if (CanRead(reader))
                        Deserialize(reader);
                }
            }
            finally
            {
                // Only a true result means the buffer came from Uncompress, so raw input arrays
                // are not handed to the pool.
                if (uncompressedLen > 0 && bBufferLoaned)
                    Compression.UncompressionPool.ReleaseBuffer(uncompressedData);
            }
        }

        public static bool CanRead(PlasticBinaryReader reader)
        {
            try
            {
                return reader.PeekChar() != -1;
            }
            catch (Exception ex)
            {
                // Any exception while peeking is logged and counted as nothing to read, so
                // Deserialize is skipped.
                mLog.InfoFormat("PeekChar failed: {0}", ex.Message);
                return false;
            }
        }
    }
}
