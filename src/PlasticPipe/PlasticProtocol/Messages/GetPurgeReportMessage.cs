/*
 * Requests the report for one purge: the version, then the purge GUID through
 * SerializedObjectManager, then the report options as an int, read back in that same order.
 */
using System;

using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetPurgeReportMessage : INetworkMessage
  {
    internal byte Version;

    internal Guid PurgeId;
    internal PurgeReportOptions Options;

    public void Serialize(PlasticBinaryWriter writer)
    {
      MethodVersion.Serialize(writer, Version);

      SerializedObjectManager.SerializeGUID(PurgeId, writer);

      // The options enum travels as its int value and is cast back on read.
      writer.WriteInt32((int)Options);
    }

    public void Deserialize(PlasticBinaryReader reader)
    {
      Version = MethodVersion.DeserializeCheckVersionZero(reader);

      PurgeId = SerializedObjectManager.DeserializeGUID(reader);

      Options = (PurgeReportOptions)reader.ReadInt32();
    }
  }
}
