/*
 * Parses a data packet's buffer into a table of object records keyed by object id, and does so on
 * the first lookup while the table is still empty. Each record in the buffer is either a
 * directory, holding a list of child items, or an object data record, holding a compression type,
 * a last-segment flag and raw bytes. Declared sizes are checked against the bytes left in the
 * stream before any array is allocated. The packet buffer is released once parsing ends, whether
 * or not it succeeded.
 */
using System.Collections;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    public class ObjectInfoReader
    {
        internal ObjectInfoReader(DataPacket packet)
        {
            mPacket = packet;
        }

        /// <summary>
        /// Parsing runs only while the table is empty; an id missing from the table yields null, as
        /// does an entry that is not a BaseObjectDataInfo.
        /// </summary>
        public BaseObjectDataInfo ReadData(long objId)
        {
            if (mObjects.Count == 0)
                BuildDataList();

            return mObjects[objId] as BaseObjectDataInfo;
        }

        void BuildDataList()
        {
            if (mPacket == null)
                return;

            // The packet must be in read mode before its buffer is parsed.
            CmAssert.AssertTrue(!mPacket.IsWriting());

            MemoryStream stream = null;
            PlasticBinaryReader plasticReader = null;
            try
            {
                stream = new MemoryStream(mPacket.GetBuffer());
                // mStream is kept so CheckRemaining can bound declared sizes by the bytes left; it
                // is cleared in the finally block, so later checks skip that bound.
                mStream = stream;
                plasticReader = new PlasticBinaryReader(stream);

                // Buffer layout is a UInt32 record count, then the records, each starting with an
                // Int16 type tag.
                var count = plasticReader.ReadUInt32(); // count of READ data objects

                for (uint i = 0; i < count; i++)
                {
                    short dataType = plasticReader.ReadInt16();

                    // Tag 0 means a directory record; any other tag is read as an object data
                    // record.
                    if (dataType == 0) // DirectoryData
                        ReadDirectory(plasticReader);
                    else
                        // ObjectData
                        ReadData(plasticReader);
                }
            }
            finally
            {
                if (plasticReader != null)
                {
                    plasticReader.Close();
                    plasticReader = null;
                }

                mStream = null;

                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }

                // The buffer is released even when a record throws, such as an
                // InvalidDataException from CheckRemaining.
                mPacket.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Record layout is an Int64 id, an Int16 compression type, an Int64 length that is
        /// skipped, a Boolean last-segment flag, an Int32 byte count, then that many bytes; a later
        /// record with the same id replaces the earlier one.
        /// </summary>
        void ReadData(PlasticBinaryReader reader)
        {
            ObjectDataInfo data = new ObjectDataInfo();

            long objectId = reader.ReadInt64();
            data.CompressionType = (EnumCompressionType)reader.ReadInt16();
            reader.ReadInt64(); // length - not used
            data.bLastSegment = reader.ReadBoolean();
            int nSize = reader.ReadInt32();
            // Checked before allocating, so with 200 bytes left an nSize of 1000 throws instead of
            // allocating the array.
            CheckRemaining(nSize);
            data.Data = new byte[nSize];
            if (nSize > 0)
                reader.Read(data.Data, 0, nSize);

            mObjects[objectId] = data;
        }

        /// <summary>
        /// Record layout is an Int64 id, an Int32 child count, then each child item in turn.
        /// </summary>
        void ReadDirectory(PlasticBinaryReader reader)
        {
            long id = reader.ReadInt64();

            int count = reader.ReadInt32();
            CheckRemaining(count);
            ChildItem[] chitems = new ChildItem[count];
            for (int i = 0; i < count; i++)
            {
                // The "as" cast leaves a null element if the deserialized object is not a
                // ChildItem.
                ChildItem item =
                    SerializedObjectManager.DeserializeChildItem(reader) as ChildItem;

                chitems[i] = item;
            }

            DirectoryRevisionDataInfo data = new DirectoryRevisionDataInfo(chitems);

            mObjects[id] = data;
        }

        /// <summary>
        /// Rejects negative counts and counts larger than the remaining byte total; for directories
        /// an item count is compared with a byte count.
        /// </summary>
        void CheckRemaining(long count)
        {
            if (count < 0 || (mStream != null && count > mStream.Length - mStream.Position))
                throw new InvalidDataException("Invalid object data size: " + count);
        }

        DataPacket mPacket;
        MemoryStream mStream;
        /// <summary>
        /// Keys are boxed long object ids.
        /// </summary>
        Hashtable mObjects = new Hashtable();
    }
}
