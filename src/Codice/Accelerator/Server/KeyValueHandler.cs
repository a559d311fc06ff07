/*
 * Serves key-value requests over the filesystem data layer reached through Datalayer.Fs(). Every
 * operation first turns the organization name into an id and then finds the namespace. Reads and
 * DeleteKeys only look the namespace up and answer as if it were empty when it is missing, while
 * writes create it. Key rows go through the key-value query and store, and value bytes go through
 * the blob query and store. SetKeyValuesWithData ties the two together: it allocates value ids,
 * stamps them into the packet, stores the data, and only then saves the key rows.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Accelerator.Common;
using Codice.Accelerator.Data;
using Codice.Accelerator.Interfaces;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.Accelerator.Server
{
    /// <summary>
    /// Serves the key-value operations through the accelerator storage. Organization names are
    /// resolved to ids with the given provider, or to organization 0 without one. A namespace is
    /// created on its first write; reads of a namespace that does not exist find nothing.
    /// </summary>
    public class KeyValueHandler : IKeyValueHandler
    {
        public KeyValueHandler(IGetOrganizationId getOrganizationId)
        {
            mGetOrganizationId = getOrganizationId;
        }

        List<ValueInfo> IKeyValueHandler.GetKeyValues(
            string organization,
            string namespaceName,
            List<UInt128> keys,
            SEID user)
        {
            return GetKeyValues(organization, namespaceName, keys);
        }

        DataPacket IKeyValueHandler.GetValuesData(
            string organization,
            string namespaceName,
            List<uint> ids,
            List<ulong> segments,
            SEID user)
        {
            uint orgId = GetOrganizationId(organization);

            uint namespaceId;
            bool bNamespaceExists = TryGetNamespaceId(orgId, namespaceName, out namespaceId);

            // When the namespace is missing, ReadValuesData skips the blob query and returns the
            // packet of an unused builder.
            return ReadValuesData(orgId, namespaceId, bNamespaceExists, ids, segments);
        }

        List<uint> IKeyValueHandler.GetNewValueIds(
            string organization,
            string namespaceName,
            int count,
            SEID user)
        {
            uint orgId = GetOrganizationId(organization);
            // Ids are allocated per namespace, so the namespace is created here if needed before
            // asking for them.
            uint namespaceId = GetOrCreateNamespaceId(orgId, namespaceName);

            return Datalayer.Fs().GetKeyValueQuery().GetNextValueIds(orgId, namespaceId, (uint)count);
        }

        void IKeyValueHandler.SetValuesData(
            string organization,
            string namespaceName,
            DataPacket packet,
            SEID user)
        {
            uint orgId = GetOrganizationId(organization);
            uint namespaceId = GetOrCreateNamespaceId(orgId, namespaceName);

            Datalayer.Fs().GetBlobStore().InsertDataPacket(orgId, namespaceId, packet);
        }

        void IKeyValueHandler.SetKeyValues(
            string organization,
            string namespaceName,
            List<UInt128> keys,
            List<ValueInfo> values,
            SEID user)
        {
            uint orgId = GetOrganizationId(organization);
            uint namespaceId = GetOrCreateNamespaceId(orgId, namespaceName);

            Datalayer.Fs().GetKeyValueStore().SaveKeyValues(orgId, namespaceId, keys, values);
        }

        /// <summary>
        /// The data of the values the keys pointed at is removed with them.
        /// </summary>
        void IKeyValueHandler.DeleteKeys(
            string organization,
            string namespaceName,
            List<UInt128> keys,
            SEID user)
        {
            uint orgId = GetOrganizationId(organization);

            uint namespaceId;
            if (!TryGetNamespaceId(orgId, namespaceName, out namespaceId))
                return;

            // Only the ids the store reports as removed drive the blob removal, so keys that were
            // not present remove no data.
            List<uint> deletedIds = Datalayer.Fs().GetKeyValueStore().DeleteKeyValues(
                orgId, namespaceId, keys);

            if (deletedIds.Count == 0)
                return;

            Datalayer.Fs().GetBlobStore().RemoveValuesData(orgId, namespaceId, deletedIds);
        }

        /// <summary>
        /// Each key gets a new value id. The values travel in the packet in key order: the i-th
        /// distinct object id found in the packet is the data of the i-th key, and is stored under
        /// that key's new id.
        /// </summary>
        void IKeyValueHandler.SetKeyValuesWithData(
            string organization,
            string namespaceName,
            List<UInt128> keys,
            List<int> sizes,
            List<ulong> hashes,
            DataPacket packet,
            SEID user)
        {
            uint orgId = GetOrganizationId(organization);
            uint namespaceId = GetOrCreateNamespaceId(orgId, namespaceName);

            // This gets one id per key, in key order; ids[i] becomes both the i-th distinct object
            // id of the packet and the id saved for keys[i].
            List<uint> ids = Datalayer.Fs().GetKeyValueQuery().GetNextValueIds(
                orgId, namespaceId, (uint)keys.Count);

            // The ids are stamped into the packet before it is stored. If the packet has more
            // distinct object ids than there are keys, UpdateObjectIds throws and no data or key
            // row is written, although the ids above are already allocated. If it has fewer, the
            // last keys get ids with no data.
            UpdateObjectIds(packet, ids);

            Datalayer.Fs().GetBlobStore().InsertDataPacket(orgId, namespaceId, packet);

            List<ValueInfo> values = new List<ValueInfo>(keys.Count);
            // sizes and hashes are read by key index, so each must have at least keys.Count
            // entries.
            for (int i = 0; i < keys.Count; i++)
                values.Add(new ValueInfo(ids[i], sizes[i], hashes[i]));

            Datalayer.Fs().GetKeyValueStore().SaveKeyValues(orgId, namespaceId, keys, values);
        }

        /// <summary>
        /// The packet carries the first segment of each value found; missing keys give null
        /// values and add no data.
        /// </summary>
        ValuesInfosWithData IKeyValueHandler.GetKeyValuesWithData(
            string organization,
            string namespaceName,
            List<UInt128> keys,
            SEID user)
        {
            uint orgId = GetOrganizationId(organization);

            uint namespaceId;
            bool bNamespaceExists = TryGetNamespaceId(orgId, namespaceName, out namespaceId);

            List<ValueInfo> values = bNamespaceExists
                ? Datalayer.Fs().GetKeyValueQuery().GetKeyValues(orgId, namespaceId, keys)
                : BuildNotFoundValues(keys.Count);

            List<uint> ids = new List<uint>(values.Count);
            List<ulong> segments = new List<ulong>(values.Count);
            foreach (ValueInfo value in values)
            {
                // Missing keys stay null in Values but add no id, so ids and segments hold entries
                // for found values only; for example, 2 of 3 keys found gives two ids and two
                // segments of 0.
                if (value == null)
                    continue;

                ids.Add(value.Id);
                segments.Add(0);
            }

            return new ValuesInfosWithData
            {
                Values = values,
                Packet = ReadValuesData(orgId, namespaceId, bNamespaceExists, ids, segments)
            };
        }

        List<ValueInfo> GetKeyValues(string organization, string namespaceName, List<UInt128> keys)
        {
            uint orgId = GetOrganizationId(organization);

            uint namespaceId;
            // A missing namespace is answered with one null per key, without querying.
            if (!TryGetNamespaceId(orgId, namespaceName, out namespaceId))
                return BuildNotFoundValues(keys.Count);

            return Datalayer.Fs().GetKeyValueQuery().GetKeyValues(orgId, namespaceId, keys);
        }

        static DataPacket ReadValuesData(
            uint orgId,
            uint namespaceId,
            bool bNamespaceExists,
            List<uint> ids,
            List<ulong> segments)
        {
            DataPacketBuilder builder = new DataPacketBuilder();

            try
            {
                // With no namespace there is nothing to read, and the packet stays empty.
                if (bNamespaceExists)
                {
                    Datalayer.Fs().GetBlobQuery().ReadDataForValues(
                        orgId, namespaceId, ids, segments, builder);
                }

                // A nonzero Unsolved count is only logged at debug level; the packet is returned
                // either way.
                if (builder.Unsolved.Count > 0)
                {
                    mLog.DebugFormat("{0} value segments not found in namespace {1} of organization {2}",
                        builder.Unsolved.Count, namespaceId, orgId);
                }

                return builder.Packet;
            }
            finally
            {
                // This runs after builder.Packet has been taken for the return, and it ends the
                // writer on every path, including when the query throws.
                builder.GetWriter().EndWrite();
            }
        }

        /// <summary>
        /// Rewrites the object ids of the packet entries in place, mapping the i-th distinct id
        /// found to newIds[i].
        /// </summary>
        static void UpdateObjectIds(DataPacket packet, List<uint> newIds)
        {
            // idsMap remembers which new id each old object id got, so repeated entries of one
            // object share an id; dataOffsets and newObjIds hold one entry per packet entry, in
            // reading order.
            Dictionary<long, long> idsMap = new Dictionary<long, long>();
            List<int> dataOffsets = new List<int>();
            List<long> newObjIds = new List<long>();

            PacketFileReader reader = packet.GetReader();
            PacketFileReader.FileData fileData = new PacketFileReader.FileData();

            // Every entry's offset and new id are gathered first, and the buffer is changed only
            // after the reader is done.
            while (!reader.Eof())
            {
                dataOffsets.Add(reader.GetCurrentOffset());

                reader.ReadFileMetadata(ref fileData);

                long newId;
                if (!idsMap.TryGetValue(fileData.objId, out newId))
                {
                    // Example: with newIds [100, 101] and entries whose object ids are 7, 7, 9,
                    // the ids map to 100, 100, 101; a third distinct id would throw here before
                    // any byte is rewritten.
                    if (idsMap.Count >= newIds.Count)
                        throw new CmException("The data packet holds more values than keys");

                    newId = newIds[idsMap.Count];
                    idsMap.Add(fileData.objId, newId);
                }

                newObjIds.Add(newId);
            }

            // The writer wraps the array that GetBuffer returns, and each entry's object id is
            // overwritten at its recorded data offset.
            PlasticBinaryWriter binaryWriter = new PlasticBinaryWriter(new MemoryStream(packet.GetBuffer()));

            try
            {
                for (int i = 0; i < dataOffsets.Count; ++i)
                    DataPacketWriter.OverwriteObjectIdFromDataOffset(newObjIds[i], dataOffsets[i], binaryWriter);
            }
            finally
            {
                binaryWriter.Close();
            }
        }

        /// <summary>
        /// The list holds one null per key, so callers can match results to keys by position.
        /// </summary>
        static List<ValueInfo> BuildNotFoundValues(int count)
        {
            List<ValueInfo> result = new List<ValueInfo>(count);
            for (int i = 0; i < count; i++)
                result.Add(null);

            return result;
        }

        uint GetOrganizationId(string organization)
        {
            if (mGetOrganizationId == null)
                return 0;

            return mGetOrganizationId.GetOrganizationId(organization);
        }

        static bool TryGetNamespaceId(uint orgId, string namespaceName, out uint namespaceId)
        {
            return Datalayer.Fs().GetNamespaceQuery().TryGetNamespaceId(
                orgId, namespaceName, out namespaceId);
        }

        static uint GetOrCreateNamespaceId(uint orgId, string namespaceName)
        {
            uint namespaceId;
            if (TryGetNamespaceId(orgId, namespaceName, out namespaceId))
                return namespaceId;

            // The store checks again under the organization lock, so a namespace created meanwhile
            // by another request is returned instead of a second one.
            return Datalayer.Fs().GetNamespaceStore().CreateNamespace(orgId, namespaceName);
        }

        readonly IGetOrganizationId mGetOrganizationId;

        static readonly ILog mLog = LogManager.GetLogger("KeyValueHandler");
    }
}
