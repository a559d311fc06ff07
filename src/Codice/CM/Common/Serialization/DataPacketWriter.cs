/*
 * Writes records into a DataPacket's buffer through a MemoryStream. The stream starts with a
 * UInt32 record count, written as 0 and patched by EndWrite. EndWrite also stores the final length
 * in the packet, which ends the packet's writing state. Each data record holds a part tag, object
 * id, compression, segment, last flag and content. The compression and content go through
 * CryptoDataHandler when the packet has crypto settings.
 */
using Codice.LogWrapper;
using System;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    public class DataPacketWriter
    {
        internal DataPacketWriter(DataPacket packet)
        {
            mPacket = packet;

            // A MemoryStream over an existing array cannot grow, so writing past the packet buffer
            // throws NotSupportedException.
            mData = new MemoryStream(mPacket.GetBuffer());
            mWriter = new PlasticBinaryWriter(mData);
            mWriter.WriteUInt32(mCount);
        }

        public void WriteData(
            long fidobj,
            short compression,
            ulong segment,
            bool bLast,
            byte[] data)
        {
            WriteData(fidobj, compression, segment, bLast, data, data.Length);
        }

        public void WriteData(
            long fidobj,
            short compression,
            ulong segment,
            bool bLast,
            byte[] data,
            int dataLen)
        {
            mCount++;

            mWriter.WriteInt16((short)(PacketFileReader.EnumFilePart.DATA));
            mWriter.WriteInt64(fidobj);
            WriteCompression(compression);
            mWriter.WriteUInt64(segment);     // segment
            mWriter.WriteBool(bLast);

            // Empty data writes a zero length and no bytes, skipping the crypto handler.
            if (dataLen == 0)
            {
                mWriter.WriteInt32(0);
                return;
            }

            if (mPacket.CryptoDataHandler == null)
            {
                mWriter.WriteInt32(dataLen);
                mWriter.WriteBytes(data, 0, dataLen);
                return;
            }

            mPacket.CryptoDataHandler.WriteCypheredData(
                fidobj, data, dataLen, compression, mWriter);
        }

        /// <summary>
        /// The stored compression value must describe the bytes as written, so the crypto handler
        /// adjusts its encryption bits first.
        /// </summary>
        void WriteCompression(short compression)
        {
            if (mPacket.CryptoDataHandler == null)
            {
                mWriter.WriteInt16(compression);
                return;
            }

            mWriter.WriteInt16(
                mPacket.CryptoDataHandler.GetCompression(compression));
        }

        /// <summary>
        /// Writes an already serialized blob as is; it still counts as one record.
        /// </summary>
        public void WriteData(byte[] fileBlob, int len)
        {
            mCount++;
            mWriter.WriteBytes(fileBlob, 0, len);
        }

        /// <summary>
        /// A second call does nothing, since the stream is cleared at the end. The size is taken
        /// before the stream is closed, and the count placeholder at offset 0 is then overwritten.
        /// </summary>
        public void EndWrite()
        {
            if (mData == null)
                return;

            float mb = mData.Position / 1024f / 1024f;
            mMbSent += mb;
            log.DebugFormat("{0:f2} Mb in {1} ms. Total sent {2:f2} Mb",
                mb, Environment.TickCount - mIni, mMbSent);

            mPacket.SetSize(mData.Position);
            mWriter.Seek(0, SeekOrigin.Begin);
            mWriter.WriteUInt32(mCount);

            mWriter.Close();
            mWriter = null;
            mData.Close();
            mData = null;
        }

        public long GetSize()
        {
            if (mData != null)
                return mData.Position;

            return mPacket.GetSize();
        }

        public bool IsEmpty()
        {
            return mCount == 0;
        }

        /// <summary>
        /// offset is a record's start within the writer's stream. The writer is left just after the
        /// new id.
        /// </summary>
        public static void OverwriteObjectIdFromDataOffset(
            long newId, int offset, PlasticBinaryWriter writer)
        {
            // + 2 because each BEGIN_OBJECT and BEGIN_PARENT are preceded
            // by a short
            writer.Seek(offset + 2, SeekOrigin.Begin);

            writer.WriteInt64(newId);
        }

        static readonly ILog log = LogManager.GetLogger("DataPacket");

        DataPacket mPacket;

        MemoryStream mData;
        PlasticBinaryWriter mWriter;

        uint mCount = 0;

        int mIni = Environment.TickCount;
        /// <summary>
        /// Static, so the total keeps growing across every writer instance.
        /// </summary>
        static float mMbSent = 0;
    }
}
