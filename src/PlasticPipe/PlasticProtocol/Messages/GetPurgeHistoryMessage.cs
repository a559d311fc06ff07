/*
 * Requests one page of purge history: after the version it sends the start offset, the limit, the
 * sort order as a byte and the option flags as an int, and reads them back in the same order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetPurgeHistoryMessage : INetworkMessage
  {
    internal byte Version;

    internal int Start;
    internal int Limit;
    internal OrderType Sort;
    internal PurgeHistoryOptions Options;

    public void Serialize(PlasticBinaryWriter writer)
    {
      MethodVersion.Serialize(writer, Version);

      writer.WriteInt32(Start);
      writer.WriteInt32(Limit);
      // Sort is narrowed to one byte, so only OrderType values from 0 to 255 survive the round
      // trip.
      writer.WriteByte((byte) Sort);
      writer.WriteInt32((int) Options);
    }

    public void Deserialize(PlasticBinaryReader reader)
    {
      Version = MethodVersion.DeserializeCheckVersionZero(reader);

      Start = reader.ReadInt32();
      Limit = reader.ReadInt32();
      Sort = (OrderType) reader.ReadByte();
      Options = (PurgeHistoryOptions) reader.ReadInt32();
    }
  }
}
