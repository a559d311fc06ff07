/*
 * Serializes records into a DataPacket's pooled buffer through a MemoryStream over that fixed
 * array, so the whole packet must fit in the buffer. The constructor writes a record count of zero
 * as a placeholder. Each write increments mCount, and EndWrite stores the packet size, seeks back
 * and overwrites the count before closing the stream. Data records start with mark 1 and directory
 * records with mark 0, which is what ObjectInfoReader parses.
 */
using System.IO;
using System.Collections;

using PlasticPipe5.Codice.LogWrapper;
using PlasticPipe5.Codice.CM.Common;

namespace  PlasticPipe5.Codice.CM.Common.Serialization
{
    public class DataPacketWriter 
    {
        internal DataPacketWriter(DataPacket packet)
        {
            mPacket = packet;

            mData = new MemoryStream(mPacket.GetBuffer());
            mWriter = new PlasticBinaryWriter(mData);

            // number of objects
            mWriter.WriteUint(mCount);
        }

        public void WriteData(long fidobj, short compression, ulong segment, bool bLast, byte[] data) 
        {
            // The record layout is mark, object id, compression, segment, last flag, then length
            // and bytes. The compression written must match the bytes, so both go through the
            // crypto handler when there is one.
            mCount++;
            mWriter.WriteShort(1);
            mWriter.WriteLong(fidobj);

            WriteCompression(compression);

            mWriter.WriteUlong(segment);
            mWriter.WriteBool(bLast);

            // Empty data is written as length zero and skips the crypto handler.
            if (data.Length == 0)
            {
                mWriter.WriteInt(0);
                return;
            }

            if (mPacket.CryptoDataHandler == null)
            {
                mWriter.WriteInt(data.Length);
                mWriter.WriteBytes(data, 0, data.Length);
                return;
            }

            mPacket.CryptoDataHandler.WriteCypheredData(
                    fidobj, data, compression, mWriter);
        }

        void WriteCompression(short compression)
        {
            if (mPacket.CryptoDataHandler == null)
            {
                mWriter.WriteShort(compression);
                return;
            }

            mWriter.WriteShort(mPacket.CryptoDataHandler.GetCompression(compression));
        }

        /// <summary>
        /// Appends raw bytes with no mark or header, yet still counts as one record.
        /// </summary>
        public void WriteData(byte[] fileBlob, int len) 
        {
            mCount++;
            mWriter.WriteBytes(fileBlob, 0, len);
        }

        public void WriteDirectory(long revId, IList children)
        {
            mCount++;

            mWriter.WriteShort(0);
            mWriter.WriteLong(revId);
            mWriter.WriteInt(children.Count);

            if (children.Count == 0)
                return;

            foreach (ChildItem gchild in children)
            {
                SerializedObjectManager.SerializeChildItem(gchild, mWriter);
            }
        }

        public void EndWrite()
        {
            float mbPacket = (float)mData.Position / 1024 / 1024;
            mMbSent += mbPacket;
            log.DebugFormat("{0:f2} Mb in {1} ms. Total sent {2:f2} Mb",
               mbPacket, System.Environment.TickCount - mIni, mMbSent);

            // The size is taken before Seek, which moves Position back to the start.
            mPacket.SetSize(mData.Position);
            mWriter.Seek(0, SeekOrigin.Begin);
            mWriter.WriteUint(mCount);

            mWriter.Close();
            // Writer and stream are nulled, so any write after EndWrite fails.
            mWriter = null;

            mData.Close();
            mData = null;
        }

        public bool IsEmpty() 
        {
            return mCount == 0;
        }

        private static readonly ILog log = LogManager.GetLogger("DataPacket");
        /// <summary>
        /// Static and shared by all writers: a running total of megabytes sent, used only for
        /// logging.
        /// </summary>
        private static float mMbSent = 0;                     

        /// <summary>
        /// Creation time in milliseconds; EndWrite logs the elapsed time since then.
        /// </summary>
        private int mIni = System.Environment.TickCount;
        private DataPacket mPacket;
        private MemoryStream mData = null;
        private PlasticBinaryWriter mWriter = null;
        private uint mCount = 0;
    }
}
