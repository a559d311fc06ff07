using System;
using System.Collections;

using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Carries a list of ReplicationSourceInfo objects; the wire form is written as a typed array,
    /// so every list element must be a ReplicationSourceInfo.
    /// </summary>
    public class ReplicationSourceInfoListResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public IList ReplicationSourceList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Copying into a typed array fails if any element is another type; a null list throws
            // here.
            ReplicationSourceInfo[] ReplSourceInfos = new ReplicationSourceInfo[ReplicationSourceList.Count];
            ReplicationSourceList.CopyTo(ReplSourceInfos, 0);
            ObjectSerialization.SerializeReplicationSourceInfoArray(ReplSourceInfos, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            // Wrapped in an ArrayList so callers can modify the list after reading.
            ReplicationSourceList = new ArrayList(ObjectSerialization.DeserializeReplicationSourceInfoArray(reader));
        }
    }
 }
