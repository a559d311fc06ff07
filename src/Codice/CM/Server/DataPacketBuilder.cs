/*
 * Pairs one DataPacket with its current writer and a live list of data requests that are still
 * unsolved. The writer is taken from the packet at construction. Reset clears the list, ends the
 * old writer and fetches a new one, so a builder can be reused for the next batch.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public class DataPacketBuilder
    {
        public DataPacketBuilder()
            : this(null, null)
        {
        }

        public DataPacketBuilder(IDataDecryptor decryptor, IDataEncryptor encryptor)
        {
            mDataPacket.SetCryptoInfo(decryptor, encryptor);
            mWriter = mDataPacket.GetWriter();
        }

        public DataPacket Packet
        {
            get { return mDataPacket; }
        }

        public List<DataRequest> Unsolved
        {
            get
            {
                return mUnsolvedList;
            }
        }

        public DataPacketWriter GetWriter()
        {
            return mWriter;
        }

        /// <summary>
        /// Linear search that removes and returns only the first request matching both objId and
        /// segment; it returns null when none matches.
        /// </summary>
        public DataRequest DeleteUnsolved(long objId, ulong segment)
        {
            for (int i = 0; i < mUnsolvedList.Count; i++)
            {
                DataRequest request = mUnsolvedList[i];
                if (request.objId == objId && request.segment == segment)
                {
                    mUnsolvedList.RemoveAt(i);
                    return request;
                }
            }

            return null;
        }

        /// <summary>
        /// Callers holding the old writer from GetWriter must fetch the new one after Reset.
        /// </summary>
        public void Reset()
        {
            mUnsolvedList.Clear();
            mWriter.EndWrite();
            mWriter = mDataPacket.GetWriter();
        }

        DataPacketWriter mWriter;
        /// <summary>
        /// Field initializers run before the constructor body, so the packet already exists when
        /// the constructor sets its crypto info and takes its writer.
        /// </summary>
        DataPacket mDataPacket = new DataPacket();

        List<DataRequest> mUnsolvedList = new List<DataRequest>();
    }
}
