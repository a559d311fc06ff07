/*
 * Carries a request for object data identified by a server, a repository id, revision ids,
 * per-object data types and segments, and writes or reads it over the Plastic binary stream.
 * Version 0 packs the server and repository id inside a RepositoryInfo record, while version 1
 * writes them directly. Everything after that point is shared by both versions. Deserialize
 * consumes fields in exactly the order Serialize emits them, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectsDataFromCacheHandlerMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, the layout that writes Server and RepId directly. Setting it to 0 emits
        /// the RepositoryInfo layout that Deserialize reads back in its version 0 branch.
        /// </summary>
        public byte Version = 1;

        public string Server;
        public RepId RepId;
        public long[] RevIds;
        public EnumDataType[] Types;
        public ulong[] Segments;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version == 0)
            {
                // Only the id and server matter on this path: Deserialize keeps just
                // repInfo.Server and repInfo.Id, and ignores the name, GUID and type.
                RepositoryInfo repInfo = new RepositoryInfo(RepId, "not_empty_needed_but_not_used", 
                    Server, Guid.Empty, RepositoryType.VCS, null);

                ObjectSerialization.SerializeRepositoryInfo(repInfo, false, writer);
            }
            else
            {
                writer.WriteString(this.Server);
                SerializedObjectManager.SerializeRepId(RepId, writer);
            }

            LongArray.Serialize(RevIds, writer);

            // Types has no array helper here, so it goes as an Int32 count followed by one byte
            // per entry, mirroring the loop in Deserialize.
            writer.WriteInt32(Types.Length);

            for (int i = 0; i < Types.Length; i++)
            {
                writer.WriteByte((byte)Types[i]);
            }

            ULongArray.Serialize(Segments, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version read here picks which repository layout follows, so it must be read
            // before anything else.
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            if (Version == 0)
            {
                RepositoryInfo repInfo =  ObjectSerialization.DeserializeRepositoryInfo(false, reader);
                this.Server = repInfo.Server;
                this.RepId = repInfo.Id;
            }
            else
            {
                this.Server = reader.ReadString();
                RepId = SerializedObjectManager.DeserializeRepId(reader);
            }

            RevIds = LongArray.Deserialize(reader);

            int resultSize = reader.ReadInt32();

            // A negative count is rejected as corrupt input before any bytes are consumed; zero
            // yields an empty Types array.
            if (resultSize < 0)
                throw new InvalidDataException("Invalid number of types: " + resultSize);

            List<EnumDataType> types = new List<EnumDataType>();

            for (int i = 0; i < resultSize; i++)
            {
                types.Add((EnumDataType)reader.ReadByte());
            }

            Types = types.ToArray();

            Segments = ULongArray.Deserialize(reader);
        }
    }
}
