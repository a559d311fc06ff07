/*
 * Asks to register a purge for one repository: the version, the RepId through
 * SerializedObjectManager, then a list of file type requests, each an extension with a UTC cutoff
 * date.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class RegisterPurgeRequestMessage : INetworkMessage
  {
    internal byte Version;

    internal RepId RepId;
    internal List<PurgeFileTypeRequest> FileTypes;

    public void Serialize(PlasticBinaryWriter writer)
    {
      MethodVersion.Serialize(writer, Version);

      SerializedObjectManager.SerializeRepId(RepId, writer);

      SerializePurgeFileTypeRequest(FileTypes, writer);
    }

    public void Deserialize(PlasticBinaryReader reader)
    {
      Version = MethodVersion.DeserializeCheckVersionZero(reader);

      RepId = SerializedObjectManager.DeserializeRepId(reader);

      FileTypes = DeserializePurgeFileTypeRequest(reader);
    }

    static void SerializePurgeFileTypeRequest(
      List<PurgeFileTypeRequest> fileTypes,
      PlasticBinaryWriter writer)
    {
      // A null list travels as count -1 and comes back null, distinct from an empty list written
      // as 0.
      if (fileTypes == null)
      {
        writer.WriteInt32(-1);
        return;
      }

      writer.WriteInt32(fileTypes.Count);

      foreach (PurgeFileTypeRequest fileType in fileTypes)
      {
        writer.WriteString(fileType.Extension);
        // Only the ticks are sent, and the reader rebuilds the date with DateTimeKind.Utc whatever
        // kind it had here.
        writer.WriteInt64(fileType.BeforeDateUtc.Ticks);
      }
    }

    static List<PurgeFileTypeRequest> DeserializePurgeFileTypeRequest(
      PlasticBinaryReader reader)
    {
      int count = reader.ReadInt32();

      if (count == -1)
        return null;

      var result = new List<PurgeFileTypeRequest>();

      for (int i = 0; i < count; i++)
      {
        // C# evaluates arguments left to right, so the extension is read before the ticks,
        // matching the order they were written.
        result.Add(new PurgeFileTypeRequest(
          reader.ReadString(),
          new DateTime(reader.ReadInt64(), DateTimeKind.Utc)));
      }

      return result;
    }
  }
}
