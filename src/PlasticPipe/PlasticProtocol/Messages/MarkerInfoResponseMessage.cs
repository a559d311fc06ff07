/*
 * Sends a single MarkerInfo after the version byte, delegating both directions to
 * ObjectSerialization helpers. Only version 0 is accepted on read.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MarkerInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public MarkerInfo MarkerInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The single-marker helper handles this marker's layout, unlike the array path in
            // MarkerInfoListResponseMessage.
            PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.SerializeSingleMarkerInfo(
                MarkerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            MarkerInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.
                DeserializeSingleMarkerInfo(reader);
        }
    }
}
