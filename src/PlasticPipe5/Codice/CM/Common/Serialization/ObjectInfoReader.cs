/*
 * Parses a finished DataPacket into a table of data and directory records keyed by object or
 * revision id. The first ReadData call made while the table is empty walks the whole packet. Its
 * finally block then releases the packet buffer, so later lookups are answered from the table.
 * Unknown ids yield null, and a repeated id keeps the last record read.
 */
using System.Collections;
using System.IO;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    public class ObjectInfoReader 
    {
        internal ObjectInfoReader(DataPacket packet) 
        {
            mPacket = packet;
        }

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

            // The packet must be finished, because a size of -1 means a writer still owns it.
            CmAssert.AssertTrue(!mPacket.IsWriting());

            MemoryStream data = null;
            PlasticBinaryReader reader = null;

            try
            {
                data = new System.IO.MemoryStream(mPacket.GetBuffer());
                reader = new PlasticBinaryReader(data);

                uint numObjects = reader.ReadUInt32();

                for (uint i = 0; i < numObjects; i++)
                {
                    short mark = reader.ReadInt16();

                    // Mark 0 is a directory record; any other value is read as a data record.
                    if (mark == 0)
                        ReadDirectory(reader);
                    else
                        ReadData(reader);
                }
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                if (data != null)
                {
                    data.Close();
                    data = null;
                }

                // This runs whether parsing succeeds or throws, returning a pool-allocated buffer;
                // the parsed records no longer need it.
                mPacket.ReleaseBuffer();
            }
        }

        void ReadData(PlasticBinaryReader reader)
        {
            ObjectDataInfo result = new ObjectDataInfo();

            long fidobj = reader.ReadInt64();
            result.CompressionType = (EnumCompressionType)reader.ReadInt16();

            // segment
            reader.ReadInt64();

            result.bLastSegment = reader.ReadBoolean();
            int len = reader.ReadInt32();

            // Lengths that cannot fit in the packet are rejected before allocating, so a corrupt
            // length ends in InvalidDataException rather than a huge array.
            if (len < 0 || len > mPacket.GetBuffer().Length)
                throw new InvalidDataException(
                    "Invalid object data length: " + len);

            result.Data = new byte[len];

            if (len > 0)
            {
                reader.Read(result.Data, 0, len);
            }

            mObjects[fidobj] = result;
        }

        void ReadDirectory(PlasticBinaryReader reader)
        {
            long revId = reader.ReadInt64();

            int numChildren = reader.ReadInt32();
            ChildItem[] children = new ChildItem[numChildren];

            for (int i = 0; i < numChildren; i++)
            {
                ChildItem child =
                    SerializedObjectManager.DeserializeChildItem(
                        reader) as ChildItem;

                children[i] = child;
            }

            // Children keep their order from the stream.
            DirectoryRevisionDataInfo rev = new DirectoryRevisionDataInfo(children);
            mObjects[revId] = rev;
        }

        DataPacket mPacket;
        Hashtable mObjects = new Hashtable();
    }
}
