/*
 * Writes ReplicationParameters as three Int64 changeset values, a counted list of missing
 * changeset ids and two booleans, and reads them back in the same order.
 */
using System.Collections.Generic;


using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
  public class ReplicationParametersSerializer
  {
    public static void SerializeReplicationParameters(
      ReplicationParameters parameters,
      PlasticBinaryWriter writer)
    {
      // parameters is dereferenced directly, so it must not be null.
      writer.WriteInt64(parameters.BaseChangeset);
      writer.WriteInt64(parameters.StartChangeset);
      writer.WriteInt64(parameters.EndChangeset);
      // A null MissingCs is written as count 0, so the reader always returns an array, which is
      // empty in that case. Example: {5, 9} is written as 2, 5, 9.
      if (parameters.MissingCs == null)
      {
        writer.WriteInt32(0);
      }
      else
      {
        writer.WriteInt32(parameters.MissingCs.Length);
        for (int i = 0; i < parameters.MissingCs.Length; i++)
        {
          writer.WriteInt64(parameters.MissingCs[i]);
        }
      }
      writer.WriteBool(parameters.FetchAcls);
      writer.WriteBool(parameters.CreatePackage);
    }

    public static ReplicationParameters
      DeserializeReplicationParameters(PlasticBinaryReader reader)
    {
      ReplicationParameters parameters = new ReplicationParameters();
      parameters.BaseChangeset = reader.ReadInt64();
      parameters.StartChangeset = reader.ReadInt64();
      parameters.EndChangeset = reader.ReadInt64();
      // A count of 0 or less skips the loop and leaves MissingCs as an empty array.
      int missingCsLength = reader.ReadInt32();
      List<long> missingCs = new List<long>();
      for (int i = 0; i < missingCsLength; i++)
      {
        missingCs.Add(reader.ReadInt64());
      }
      parameters.MissingCs = missingCs.ToArray();
      parameters.FetchAcls = reader.ReadBoolean();
      parameters.CreatePackage = reader.ReadBoolean();
      return parameters;
    }
  }
}
