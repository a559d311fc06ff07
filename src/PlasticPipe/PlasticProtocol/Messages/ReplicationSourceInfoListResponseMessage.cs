/*
 * Sends a list of ReplicationSourceInfo items through an array-based serializer. The untyped IList
 * is converted to an array on write and back to an ArrayList on read.
 */
using System;
using System.Collections;

using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicationSourceInfoListResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public IList ReplicationSourceList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The list is copied into a typed array because the serializer takes
            // ReplicationSourceInfo[]. CopyTo throws if any element is of another type, and a null
            // list throws on Count.
            ReplicationSourceInfo[] ReplSourceInfos = new ReplicationSourceInfo[ReplicationSourceList.Count];
            ReplicationSourceList.CopyTo(ReplSourceInfos, 0);
            ObjectSerialization.SerializeReplicationSourceInfoArray(ReplSourceInfos, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            ReplicationSourceList = new ArrayList(ObjectSerialization.DeserializeReplicationSourceInfoArray(reader));
        }
    }
 }
