/*
 * Writes the replication range and options as a flat sequence. First come the base, start and end
 * changeset ids as Int64 values. Next come the missing changeset ids, as an Int32 count followed
 * by that many Int64 values. Last come the FetchAcls and CreatePackage flags. Deserialize reads
 * the same sequence in the same order.
 */
using System.Collections.Generic;

using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicationParametersSerializer
    {
        public static void SerializeReplicationParameters(
            ReplicationParameters parameters,
            PlasticBinaryWriter writer)
        {
            writer.WriteLong(parameters.BaseChangeset);
            writer.WriteLong(parameters.StartChangeset);
            writer.WriteLong(parameters.EndChangeset);

            // A null MissingCs is written as count 0, so it reads back as an empty array. For
            // MissingCs {12, 15} the stream holds 2, 12, 15.
            if (parameters.MissingCs == null)
            {
                writer.WriteInt(0);
            }
            else
            {
                writer.WriteInt(parameters.MissingCs.Length);

                for (int i = 0; i < parameters.MissingCs.Length; i++ )
                {
                    writer.WriteLong(parameters.MissingCs[i]);
                }
            }

            writer.WriteBool(parameters.FetchAcls);
            writer.WriteBool(parameters.CreatePackage);
        }

        public static ReplicationParameters DeserializeReplicationParameters(
            PlasticBinaryReader reader)
        {
            ReplicationParameters result = new ReplicationParameters();

            result.BaseChangeset = reader.ReadInt64();
            result.StartChangeset = reader.ReadInt64();
            result.EndChangeset = reader.ReadInt64();

            int missingCountToRead = reader.ReadInt32();

            List<long> missingCs = new List<long>();

            for (int i = 0; i < missingCountToRead; i++)
            {
                missingCs.Add(reader.ReadInt64());
            }

            result.MissingCs = missingCs.ToArray();

            result.FetchAcls = reader.ReadBoolean();

            result.CreatePackage = reader.ReadBoolean();

            return result;
        }
    }
}
