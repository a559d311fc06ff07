/*
 * Asks which replication sources produced a list of numeric object ids in a repository. The ids
 * are written as an Int32 count followed by one Int64 per id, after the version byte and RepId.
 * Reading checks the count and always builds a List<long>, even when the count is 0.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetReplicationSourcesForObjectsMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        /// <summary>
        /// A non-generic IList, so Serialize unboxes each element with a (long) cast. Lists built
        /// by Deserialize hold longs and satisfy that cast.
        /// </summary>
        public IList ObjIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // A null list is sent as count 0 with no ids, and the reader turns it into an empty
            // List<long>, so null does not survive a round trip.
            if (ObjIds == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(ObjIds.Count);

            for (int i = 0; i < ObjIds.Count; ++i)
            {
                // For example, ids [5, 9] are written as count 2, then 5 and 9 as two 8-byte
                // values.
                writer.WriteInt64((long)ObjIds[i]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int objIdsCount = reader.ReadInt32();

            // A negative count cannot come from Serialize, so it is rejected with
            // InvalidDataException before any allocation or loop.
            if (objIdsCount < 0)
                throw new InvalidDataException(string.Format(
                    "Invalid object id count {0}.", objIdsCount));

            // Returning early still leaves a non-null empty list, so callers never see null after
            // a read.
            if (objIdsCount == 0)
            {
                ObjIds = new List<long>();
                return;
            }

            ObjIds = new List<long>();
            for (int i = 0; i < objIdsCount; ++i)
            {
                ObjIds.Add(reader.ReadInt64());
            }
        }
    }
}
