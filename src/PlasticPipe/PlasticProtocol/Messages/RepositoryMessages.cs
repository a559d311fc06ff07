/*
 * Defines the wire messages for repository requests and responses. Each class holds public fields,
 * writes them in a fixed order in Serialize, and reads them back in the same order in Deserialize.
 * Every message first writes its Version through MethodVersion, and the value read back chooses
 * optional parts of the payload: the type byte per repository, or the flag passed to the
 * repository info serializer. The repository list response is the most involved. It writes each
 * entry with its owner replaced by a short index, then adds one owner table that the reader uses
 * to resolve those indexes once all entries are read.
 */
using System;

using PlasticPipe.PlasticProtocol.Messages;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// The payload is the version followed by the repository GUID, and the reader reads them back
    /// in that order.
    /// </summary>
    public class GetRepositoryInfoByGuidMessage : INetworkMessage
    {
        public byte Version;
        public Guid RepGuid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, this.Version);
            SerializedObjectManager.SerializeGUID(this.RepGuid, writer);
            return;
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            this.Version = MethodVersion.DeserializeCheckVersionZero(reader);
            this.RepGuid = SerializedObjectManager.DeserializeGUID(reader);
            return;
        }
    }

    public class GetRepositoryInfoByRepIdMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, while the reader accepts 0 or 1. The payload after the version is the
        /// same RepId in both cases, so the version is only carried along.
        /// </summary>
        public byte Version = 1;

        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(this.RepId, writer);
            return;
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            this.Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            this.RepId = SerializedObjectManager.DeserializeRepId(reader);
            return;
        }
    }

    /// <summary>
    /// Has the same layout as RepRollbackTransactionMessage: the version, then the transaction
    /// GUID. Only the class chosen by the reader tells the two apart.
    /// </summary>
    public class RepCommitTransactionMessage : INetworkMessage
    {
        public byte Version;
        public Guid TrId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, this.Version);
            SerializedObjectManager.SerializeGUID(this.TrId, writer);
            return;
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            this.Version = MethodVersion.DeserializeCheckVersionZero(reader);
            this.TrId = SerializedObjectManager.DeserializeGUID(reader);
            return;
        }
    }

    public class RepRollbackTransactionMessage : INetworkMessage
    {
        public byte Version;
        public Guid TrId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, this.Version);
            SerializedObjectManager.SerializeGUID(this.TrId, writer);
            return;
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            this.Version = MethodVersion.DeserializeCheckVersionZero(reader);
            this.TrId = SerializedObjectManager.DeserializeGUID(reader);
            return;
        }
    }

    /// <summary>
    /// The payload is the version followed by the RepId of the repository.
    /// </summary>
    public class CheckRepositoryDbMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, this.Version);
            SerializedObjectManager.SerializeRepId(this.RepId, writer);
            return;
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            this.RepId = SerializedObjectManager.DeserializeRepId(reader);
            return;
        }
    }

    /// <summary>
    /// The payload is the version followed by the repository name as a string.
    /// </summary>
    public class CheckConnectionToRepositoryMessage : INetworkMessage
    {
        public byte Version;
        public string RepName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, this.Version);
            writer.WriteString(this.RepName);
            return;
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            this.Version = MethodVersion.DeserializeCheckVersionZero(reader);
            this.RepName = reader.ReadString();
            return;
        }
    }

    public class RepositoryInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public RepositoryInfo RepInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, this.Version);
            // The Version > 0 flag tells the shared serializer which layout to use. Deserialize
            // recomputes the same flag from the version it reads, so both sides pick the same
            // layout.
            Messages.Serialization.ObjectSerialization.SerializeRepositoryInfo(
                this.RepInfo, this.Version > 0, writer);
            return;
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            this.Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            this.RepInfo = Messages.Serialization.ObjectSerialization.DeserializeRepositoryInfo(
                this.Version > 0, reader);
            return;
        }
    }

    public class RepositoryServerInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public RepositoryServerInfo RepServerInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, this.Version);
            Messages.Serialization.ObjectSerialization.SerializeRepositoryServerInfo(
                this.RepServerInfo, writer);
            return;
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            this.Version = MethodVersion.DeserializeCheckVersionZero(reader);

            this.RepServerInfo = Messages.Serialization.ObjectSerialization.DeserializeRepositoryServerInfo(
                reader);
            return;
        }
    }

    public class DbErrorListResponseMessage : INetworkMessage
    {
        public byte Version;
        /// <summary>
        /// Written as a 32-bit count followed by that many strings. Every element must be a string,
        /// because the foreach casts each one to string.
        /// </summary>
        public System.Collections.IList ErrorList; // List<string>

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, this.Version);

            writer.WriteInt32(this.ErrorList.Count);

            foreach (string error in this.ErrorList)
            {
                writer.WriteString(error);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int nErrors = reader.ReadInt32();
            // The list is created before the zero check, so after Deserialize ErrorList is an
            // empty list rather than null when the count is 0.
            this.ErrorList = new System.Collections.Generic.List<string>();
            if (nErrors == 0)
                return;

            for (int i = 0; i < nErrors; i++)
            {
                this.ErrorList.Add(reader.ReadString());
            }
            return;
        }
    }

    public class RepositoryListInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public RepositoryInfo[] RepInfoArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, this.Version);
            SerializeRepositoryInfoArray(this.RepInfoArray, this.Version, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepInfoArray = DeserializeRepositoryInfoArray(Version, reader);
        }

        /// <summary>
        /// Layout: an Int32 count; then, per repository, RepId, name, internal server name, GUID,
        /// an Int16 owner index and, for any version but 0, a type byte; then the owner table built
        /// from SEIDCache. Example: two repositories at version 1 give count 2, two records each
        /// ending in a type byte, then one table.
        /// </summary>
        static void SerializeRepositoryInfoArray(
            RepositoryInfo[] repInfos, byte version, PlasticBinaryWriter writer)
        {
            // An empty array writes only the count and no owner table. The reader also stops after
            // a zero count, so both sides agree.
            if (repInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(repInfos.Length);

            // All entries share one cache, so the owner table is written once, after the loop,
            // rather than once per repository.
            System.Collections.Generic.Dictionary<SEID, short> SEIDCache =
                new System.Collections.Generic.Dictionary<SEID, short>();

            foreach (RepositoryInfo repInfo in repInfos)
            {
                SerializedObjectManager.SerializeRepId(repInfo.Id, writer);

                writer.WriteString(repInfo.Name);

                string internalServerName = repInfo.GetInternalServerName();

                // The reader always reads a string here, so null is sent as an empty string. A
                // missing name therefore comes back as empty, not as null.
                if (internalServerName == null)
                {
                    writer.WriteString(string.Empty);
                }
                else
                {
                    writer.WriteString(internalServerName);
                }

                SerializedObjectManager.SerializeGUID(repInfo.GUID, writer);

                writer.WriteInt16(SerializeSeids.GetOrAddSeidIndexFromCache(repInfo.Owner, SEIDCache));

                // Version 0 has no type byte. The reader falls back to RepositoryType.VCS for
                // it.
                if (version == 0)
                    continue;

                writer.WriteByte((byte)repInfo.Type);
            }

            // The table must follow every entry, because the reader resolves the owner indexes
            // only after reading it.
            SerializeSeids.SerializeSeidIndexCache(SEIDCache, writer);
        }

        static RepositoryInfo[] DeserializeRepositoryInfoArray(
            byte version, PlasticBinaryReader reader)
        {
            // A null reader yields an empty array and nothing is read.
            if (reader == null)
                return new RepositoryInfo[0];

            int arraySize = reader.ReadInt32();

            if (arraySize == 0)
                return new RepositoryInfo[0];

            RepositoryInfo[] repInfoArray = new RepositoryInfo[arraySize];
            for (int i = 0; i < arraySize; i++)
            {
                RepId repId = SerializedObjectManager.DeserializeRepId(reader);
                string repName = reader.ReadString();
                string serverInternalName = reader.ReadString();
                Guid repGuid = SerializedObjectManager.DeserializeGUID(reader);
                // Owner is held at first as a SEID whose text is the Int16 index read here. It is
                // replaced by the real owner once the table after the loop has been read.
                SEID repSEID = new SEID(reader.ReadInt16().ToString(), false);

                RepositoryType repType;
                // This must mirror the writer. Version 0 entries carry no type byte, so reading
                // one here would shift every field that follows.
                if (version == 0)
                    repType = RepositoryType.VCS;
                else
                    repType = (RepositoryType)reader.ReadByte();

                repInfoArray[i] = new RepositoryInfo(repId, repName, serverInternalName, repGuid, repType, repSEID);
            }

            // Read only after all entries, which matches where SerializeRepositoryInfoArray writes
            // the table. ResolveSeidField then maps each index-holding Owner to its entry in
            // seids.
            SEID[] seids = Codice.CM.Common.Serialization.SerializeSeids.DeserializeSeidArray(reader);
            foreach (RepositoryInfo repInfo in repInfoArray)
            {
                if (repInfo == null)
                    continue;
                repInfo.Owner = Codice.CM.Common.Serialization.SerializeSeids.ResolveSeidField(
                    repInfo.Owner, seids);
            }

            return repInfoArray;
        }
    }

    public class SEIDWorkingModeResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, the version the reader checks for.
        /// </summary>
        public byte Version = 1;
        public SEIDWorkingMode SEIDWorkingMode;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The mode is sent as a single byte, so its enum values must fit in a byte to come
            // back unchanged.
            writer.WriteByte((byte)this.SEIDWorkingMode);
            return;
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            this.SEIDWorkingMode = (SEIDWorkingMode)reader.ReadByte();
            return;
        }
    }
}
