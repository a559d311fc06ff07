/*
 * Defines the binary wire messages for purge reports, links, locks and markers, along with a
 * helper that writes and reads cloak rule lists. Each message writes a version byte first and then
 * its fields, and Deserialize reads the same fields in the same order, so any change to one side
 * must be mirrored on the other. The purge report is the most complex message. Its repeated
 * owners, comments and branch names are gathered into three lookup tables that are written ahead
 * of the nested file types, items and revisions, and each record then refers to table entries by
 * integer position. The lock messages vary their field layout by version and fill in defaults for
 * fields that older versions do not carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// The wire layout is: version, a presence flag, the SEID table, the comment table, the branch
    /// name table, the report header, and then the nested file type, item and revision lists.
    /// </summary>
    internal class PurgeReportMessage : INetworkMessage
    {
        internal byte Version;
        internal Codice.CM.Common.Purge.PurgeReport PurgeReport;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            // The version is written unconditionally before the presence flag, because Deserialize
            // reads it first; the rest of this message's layout does not change with the version.
            MethodVersion.Serialize(writer, Version);

            // The boolean lets a null report round-trip. When it is false, nothing else follows
            // the version.
            writer.WriteBool(PurgeReport != null);
            if (PurgeReport == null)
                return;

            SerializePurgeReport(PurgeReport, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // The steps mirror Serialize: version, then the flag, then the report body only when
            // the flag is true.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // A false flag leaves PurgeReport unassigned, so it keeps the value the instance
            // already had, which is null for a fresh instance.
            if (!reader.ReadBoolean())
                return;

            PurgeReport = DeserializePurgeReport(reader);
        }

        static void SerializePurgeReport(
            Codice.CM.Common.Purge.PurgeReport purgeReport,
            Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            // These dictionaries map each distinct value to its position in the table that is
            // sent. A value shared by many revisions travels once, and each revision carries only
            // a four-byte position.
            Dictionary<Codice.CM.Common.SEID, int> seidsIndex = new Dictionary<Codice.CM.Common.SEID, int>();
            Dictionary<string, int> commentsIndex = new Dictionary<string, int>();
            Dictionary<string, int> branchNamesIndex = new Dictionary<string, int>();

            // The tables must be complete before anything is written, because they precede every
            // record that refers to them. GetPositionFromIndex fails on a value these tables never
            // saw.
            CalculateIndexesFromPurgeReport(
                purgeReport, seidsIndex, commentsIndex, branchNamesIndex);

            // The three tables are written in the same order DeserializePurgeReport reads them:
            // SEIDs, comments, then branch names.
            SerializeSeidsIndex(seidsIndex, writer);
            SerializeStringIndex(commentsIndex, writer);
            SerializeStringIndex(branchNamesIndex, writer);

            // The header follows the tables: id GUID, status as one byte, repository name, owner
            // position, and finish time as ticks.
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeGUID(purgeReport.Id, writer);
            writer.WriteByte((byte)purgeReport.Status);
            writer.WriteString(purgeReport.RepositoryName);
            // The report owner is the first value CalculateIndexesFromPurgeReport adds, so a
            // non-null owner always gets position 0. A null owner is written as -1.
            writer.WriteInt32(GetPositionFromIndex(purgeReport.Owner, seidsIndex));
            // Only Ticks are written, so the DateTime Kind is not sent. The reader always rebuilds
            // the value as UTC.
            writer.WriteInt64(purgeReport.FinishedUtcTimeStamp.Ticks);

            SerializeFileTypes(
                purgeReport.FileTypes,
                seidsIndex,
                commentsIndex,
                branchNamesIndex,
                writer);
        }

        static Codice.CM.Common.Purge.PurgeReport DeserializePurgeReport(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // The tables are read first and kept as arrays, so the positions read later in the
            // stream index directly into them.
            Codice.CM.Common.SEID[] seidsIndex = DeserializeSeidsIndex(reader);
            string[] commentsIndex = DeserializeStringIndex(reader);
            string[] branchNamesIndex = DeserializeStringIndex(reader);

            Codice.CM.Common.Purge.PurgeReport result = new Codice.CM.Common.Purge.PurgeReport();

            result.Id = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeGUID(reader);
            // The status byte is cast back to PurgeStatus without checking it against the defined
            // enum values.
            result.Status = (Codice.CM.Common.Purge.PurgeStatus)reader.ReadByte();
            result.RepositoryName = reader.ReadString();
            result.Owner = GetValueFromIndex<Codice.CM.Common.SEID>(reader.ReadInt32(), seidsIndex);
            // The value is rebuilt with DateTimeKind.Utc from the raw ticks, whatever Kind the
            // sender's value had.
            result.FinishedUtcTimeStamp = new DateTime(
                reader.ReadInt64(), DateTimeKind.Utc);

            result.FileTypes = DeserializeFileTypes(
                seidsIndex, commentsIndex, branchNamesIndex, reader);

            return result;
        }

        /// <summary>
        /// Writes a count-prefixed list of file types. Each entry contains its extension, revision
        /// count and size, followed by its own item list.
        /// </summary>
        static void SerializeFileTypes(
            List<Codice.CM.Common.Purge.PurgeReport.FileType> fileTypes,
            Dictionary<Codice.CM.Common.SEID, int> seidsIndex,
            Dictionary<string, int> commentsIndex,
            Dictionary<string, int> branchNamesIndex,
            Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            // A -1 count marks a null list, so null and an empty list (count 0) stay distinct
            // after a round trip.
            if (fileTypes == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(fileTypes.Count);
            foreach (Codice.CM.Common.Purge.PurgeReport.FileType fileType in fileTypes)
            {
                writer.WriteString(fileType.Extension);
                writer.WriteInt32(fileType.NumRevisions);
                writer.WriteInt64(fileType.StorageSizeInBytes);

                SerializeItems( 
                    fileType.Items, 
                    seidsIndex, 
                    commentsIndex,
                    branchNamesIndex, 
                    writer);
            }
        }

        /// <summary>
        /// Reads back what SerializeFileTypes writes, recursing into items with the same lookup
        /// arrays.
        /// </summary>
        static List<Codice.CM.Common.Purge.PurgeReport.FileType> DeserializeFileTypes(
            Codice.CM.Common.SEID[] seidsIndex,
            string[] commentsIndex,
            string[] branchNamesIndex,
            Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            int fileTypesCount = reader.ReadInt32();

            // Only -1 yields null. A count of 0 yields an empty list.
            if (fileTypesCount == -1)
                return null;

            List<Codice.CM.Common.Purge.PurgeReport.FileType> result = 
                new List<Codice.CM.Common.Purge.PurgeReport.FileType>();

            for (int i = 0; i < fileTypesCount; i++)
            {
                Codice.CM.Common.Purge.PurgeReport.FileType newType = 
                    new Codice.CM.Common.Purge.PurgeReport.FileType();

                newType.Extension = reader.ReadString();
                newType.NumRevisions = reader.ReadInt32();
                newType.StorageSizeInBytes = reader.ReadInt64();

                newType.Items = DeserializeItems(
                    seidsIndex, commentsIndex, branchNamesIndex, reader);

                result.Add(newType);
            }

            return result;
        }

        /// <summary>
        /// Uses the same -1 / count convention as file types. Each item carries path, revision
        /// count and size, followed by its revision list.
        /// </summary>
        static void SerializeItems(
            List<Codice.CM.Common.Purge.PurgeReport.Item> items,
            Dictionary<Codice.CM.Common.SEID, int> seidsIndex,
            Dictionary<string, int> commentsIndex,
            Dictionary<string, int> branchNamesIndex,
            Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            if (items == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(items.Count);
            foreach (Codice.CM.Common.Purge.PurgeReport.Item item in items)
            {
                writer.WriteString(item.Path);
                writer.WriteInt32(item.NumRevisions);
                writer.WriteInt64(item.StorageSizeInBytes);

                SerializeRevisions(
                    item.Revisions, seidsIndex, commentsIndex, branchNamesIndex, writer);
            }
        }

        /// <summary>
        /// Mirrors SerializeItems field by field, and returns null for a -1 count.
        /// </summary>
        static List<Codice.CM.Common.Purge.PurgeReport.Item> DeserializeItems(
            Codice.CM.Common.SEID[] seidsIndex,
            string[] commentsIndex,
            string[] branchNamesIndex,
            Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            int itemsCount = reader.ReadInt32();
            if (itemsCount == -1)
                return null;

            List<Codice.CM.Common.Purge.PurgeReport.Item> result =
                new List<Codice.CM.Common.Purge.PurgeReport.Item>();

            for (int i = 0; i < itemsCount; i++)
            {
                Codice.CM.Common.Purge.PurgeReport.Item newItem =
                    new Codice.CM.Common.Purge.PurgeReport.Item();

                newItem.Path = reader.ReadString();
                newItem.NumRevisions = reader.ReadInt32();
                newItem.StorageSizeInBytes = reader.ReadInt64();

                newItem.Revisions = DeserializeRevisions(
                    seidsIndex, commentsIndex, branchNamesIndex, reader);

                result.Add(newItem);
            }

            return result;
        }

        /// <summary>
        /// Each revision has a fixed layout: id, size, changeset id and creation ticks, then three
        /// table positions for comment, branch name and owner.
        /// </summary>
        static void SerializeRevisions(
            List<Codice.CM.Common.Purge.PurgeReport.Revision> revisions,
            Dictionary<Codice.CM.Common.SEID, int> seidsIndex,
            Dictionary<string, int> commentsIndex,
            Dictionary<string, int> branchNamesIndex,
            Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            if (revisions == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(revisions.Count);
            foreach (Codice.CM.Common.Purge.PurgeReport.Revision revision in revisions)
            {
                writer.WriteInt32(revision.Id);
                writer.WriteInt64(revision.StorageSizeInBytes);
                writer.WriteInt32(revision.ChangesetId);
                writer.WriteInt64(revision.CreationUtcTimeStamp.Ticks);
                // A null value becomes -1. Any non-null value must already have been added by
                // CalculateIndexesFromPurgeReport, or the dictionary indexer throws
                // KeyNotFoundException.
                writer.WriteInt32(GetPositionFromIndex(revision.Comment, commentsIndex));
                writer.WriteInt32(GetPositionFromIndex(revision.BranchName, branchNamesIndex));
                writer.WriteInt32(GetPositionFromIndex(revision.Owner, seidsIndex));
            }
        }

        /// <summary>
        /// Rebuilds revisions and resolves each stored position against the arrays read at the
        /// start of the report.
        /// </summary>
        static List<Codice.CM.Common.Purge.PurgeReport.Revision> DeserializeRevisions(
            Codice.CM.Common.SEID[] seidsIndex,
            string[] commentsIndex,
            string[] branchNamesIndex,
            Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            int revisionsCount = reader.ReadInt32();
            if (revisionsCount == -1)
                return null;

            List<Codice.CM.Common.Purge.PurgeReport.Revision> result =
                new List<Codice.CM.Common.Purge.PurgeReport.Revision>();

            for (int i = 0; i < revisionsCount; i++)
            {
                Codice.CM.Common.Purge.PurgeReport.Revision newRevision =
                    new Codice.CM.Common.Purge.PurgeReport.Revision();

                newRevision.Id = reader.ReadInt32();
                newRevision.StorageSizeInBytes = reader.ReadInt64();
                newRevision.ChangesetId = reader.ReadInt32();
                // As with the report header, ticks are restored with Kind set to UTC.
                newRevision.CreationUtcTimeStamp = new DateTime(
                    reader.ReadInt64(), DateTimeKind.Utc);
                // A -1 position restores null. A position outside the array throws
                // IndexOutOfRangeException.
                newRevision.Comment = GetValueFromIndex<string>(
                    reader.ReadInt32(), commentsIndex);
                newRevision.BranchName = GetValueFromIndex<string>(
                    reader.ReadInt32(), branchNamesIndex);
                newRevision.Owner = GetValueFromIndex<Codice.CM.Common.SEID>(
                    reader.ReadInt32(), seidsIndex);

                result.Add(newRevision);
            }

            return result;
        }

        /// <summary>
        /// Walks the whole report tree and assigns positions by first appearance. For example,
        /// revision comments "a", "b", "a" give commentsIndex {"a":0, "b":1}, and the revisions
        /// later write the positions 0, 1, 0.
        /// </summary>
        static void CalculateIndexesFromPurgeReport(
            Codice.CM.Common.Purge.PurgeReport purgeReport,
            Dictionary<Codice.CM.Common.SEID, int> seidsIndex,
            Dictionary<string, int> commentsIndex,
            Dictionary<string, int> branchNamesIndex)
        {
            // The report owner is added before any revision owner, so it takes SEID position 0
            // when it is not null.
            AddValueToIndex(purgeReport.Owner, seidsIndex);
            // Null lists at any level are skipped here, just as the writers emit -1 for them and
            // emit no entries.
            if (purgeReport.FileTypes == null)
                return;

            foreach (Codice.CM.Common.Purge.PurgeReport.FileType fileType in purgeReport.FileTypes)
            {
                if (fileType.Items == null)
                    continue;

                foreach (Codice.CM.Common.Purge.PurgeReport.Item item in fileType.Items)
                {
                    if (item.Revisions == null)
                        continue;

                    foreach (Codice.CM.Common.Purge.PurgeReport.Revision revision in item.Revisions)
                    {
                        AddValueToIndex(revision.Owner, seidsIndex);
                        AddValueToIndex(revision.Comment, commentsIndex);
                        AddValueToIndex(revision.BranchName, branchNamesIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the count, then each SEID in ascending position order, so a SEID's array index on
        /// the reading side equals the position the writer used.
        /// </summary>
        static void SerializeSeidsIndex(
            Dictionary<Codice.CM.Common.SEID, int> seidsIndex,
            Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            writer.WriteInt32(seidsIndex.Count);
            // Sorting is required because Dictionary enumeration order is not guaranteed to match
            // the positions that were assigned.
            IEnumerable<KeyValuePair<Codice.CM.Common.SEID, int>> orderedSeids =
                seidsIndex.OrderBy(entry => entry.Value);
            foreach (KeyValuePair<Codice.CM.Common.SEID, int> entry in orderedSeids)
            {
                Codice.CM.Common.Serialization.SerializedSecurityObjectManager.SerializeSEID(entry.Key, writer);
            }
        }

        /// <summary>
        /// Builds an array whose index i holds the i-th SEID written, which matches the positions
        /// assigned on the writing side.
        /// </summary>
        static Codice.CM.Common.SEID[] DeserializeSeidsIndex(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            int seidsCount = reader.ReadInt32();
            List<Codice.CM.Common.SEID> result = new List<Codice.CM.Common.SEID>();

            for (int i = 0; i < seidsCount; i++)
            {
                result.Add(Codice.CM.Common.Serialization.SerializedSecurityObjectManager.DeserializeSEID(reader));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Writes the count and then the strings in position order. This mirrors
        /// SerializeSeidsIndex for comments and branch names.
        /// </summary>
        static void SerializeStringIndex(
            Dictionary<string, int> index,
            Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            writer.WriteInt32(index.Count);
            // The OrderBy keeps the written order equal to the assigned positions, for the same
            // reason as for the SEID table.
            IEnumerable<KeyValuePair<string, int>> orderedValues = index.OrderBy(entry => entry.Value);
            foreach (KeyValuePair<string, int> entry in orderedValues)
            {
                writer.WriteString(entry.Key);
            }
        }

        static string[] DeserializeStringIndex(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            int valuesCount = reader.ReadInt32();
            List<string> result = new List<string>();

            for (int i = 0; i < valuesCount; i++)
            {
                // Each string is trimmed on read. A comment sent as " fix " therefore arrives as
                // "fix", while its position and every revision referring to it stay unchanged.
                result.Add(reader.ReadString().Trim());
            }

            return result.ToArray();
        }

        /// <summary>
        /// Appends a value to the table unless it is null or already present. Positions are handed
        /// out as 0, 1, 2 and so on, with no gaps.
        /// </summary>
        static void AddValueToIndex<T>(T value, Dictionary<T, int> index)
            where T : class
        {
            if (value == null)
                return;

            if (index.ContainsKey(value))
                return;

            // Entries are never removed, so Count equals the next unused position. A third
            // distinct value added to a table of two gets position 2.
            index[value] = index.Count;
        }

        /// <summary>
        /// Translates a value to its table position. Null always maps to -1, so -1 is never used as
        /// a real position.
        /// </summary>
        static int GetPositionFromIndex<T>(T value, Dictionary<T, int> index)
            where T : class
        {
            if (value == null)
                return -1;

            return index[value];
        }

        /// <summary>
        /// The inverse of GetPositionFromIndex: -1 gives null, and any other position indexes
        /// straight into the array read from the stream.
        /// </summary>
        static T GetValueFromIndex<T>(int position, T[] index)
            where T : class
        {
            if (position == -1)
                return null;

            return index[position];
        }
    }

    /// <summary>
    /// Writes and reads a list of cloak rule strings as an Int32 count followed by that many
    /// strings.
    /// </summary>
    static class CloakedRulesSerializer
    {
        internal static void SerializeCloakedRules(
            List<string> cloakedRules,
            Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            // The count prefix tells the reader how many strings follow. An empty list writes just
            // 0.
            writer.WriteInt32(cloakedRules.Count);
            foreach (string cloakRule in cloakedRules)
            {
                writer.WriteString(cloakRule);
            }
        }

        internal static List<string> DeserializeCloakedRules(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // No -1 marker is used here. The reader always returns a list, which is empty when the
            // count is 0.
            int cloakedCount = reader.ReadInt32();

            List<string> result = new List<string>();
            for (int i = 0; i < cloakedCount; i++)
                result.Add(reader.ReadString());

            return result;
        }
    }

    // client->server message requesting link info by numeric identifier
    public class GetLinkInfoMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;
        public long LinkId;

        /// <summary>
        /// The layout is version, repository id, then link id as an Int64. Deserialize reads these
        /// in the same order.
        /// </summary>
        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(LinkId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            LinkId = reader.ReadInt64();
        }
    }

    // client->server message requesting link info by name
    public class GetLinkInfoByNameMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;
        public string LinkName;

        /// <summary>
        /// The layout is the same as GetLinkInfoMessage, except that the link name string replaces
        /// the numeric id.
        /// </summary>
        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
        }
    }

    // client->server message requesting a snapshot of all the links
    public class GetLinkListMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;

        /// <summary>
        /// Only the version and the repository id are sent. No filter is carried.
        /// </summary>
        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    // server->client Message with single link info
    public class LinkInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.LinkInfo LinkInfo;

        /// <summary>
        /// After the version, the whole LinkInfo layout is left to
        /// ObjectSerialization.SerializeSingleLinkInfo, and the reader uses the matching
        /// deserializer.
        /// </summary>
        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);
            ObjectSerialization.SerializeSingleLinkInfo(LinkInfo, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            LinkInfo = ObjectSerialization.DeserializeSingleLinkInfo(reader);
        }
    }

    // server->client Message with all links currently defined in the server
    public class LinkInfoArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.LinkInfo[] LinkInfoArray;

        /// <summary>
        /// The array layout is left to ObjectSerialization.SerializeLinkInfoArray and its matching
        /// reader.
        /// </summary>
        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);
            ObjectSerialization.SerializeLinkInfoArray(LinkInfoArray, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            LinkInfoArray = ObjectSerialization.DeserializeLinkInfoArray(reader);
        }
    }

    /// <summary>
    /// Sends the locks to release. For each lock, only the item GUID and the CM path travel.
    /// </summary>
    public class UnlockMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.LockItem[] Locks;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);

            // Locks must be assigned before Serialize runs, because its Length becomes the count
            // prefix.
            writer.WriteInt32(Locks.Length);

            for (int i = 0; i < Locks.Length; i++)
            {
                // The LockItem is reduced to these two fields. On the receiving side, it is
                // rebuilt from just these two values.
                Codice.CM.Common.Serialization.SerializedObjectManager.SerializeGUID(Locks[i].ItemGuid, writer);
                writer.WriteString(Locks[i].CmPath);
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int numLocks = reader.ReadInt32();
            List<Codice.CM.Common.LockItem> locks = new List<Codice.CM.Common.LockItem>();

            for (int i = 0; i < numLocks; i++)
            {
                // C# evaluates arguments left to right, so the GUID is read before the path
                // string, matching the order they were written.
                locks.Add(new Codice.CM.Common.LockItem(
                    Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeGUID(reader),
                    reader.ReadString()));
            }

            Locks = locks.ToArray();
        }
    }

    /// <summary>
    /// The fields on the wire grow with the version. Version 0 sends nothing after the version
    /// byte, 1 adds RepId, 2 adds Options, 3 adds WorkingBranchId, and 4 adds MaxResponseVersion.
    /// </summary>
    public class ListLocksMessage : INetworkMessage
    {
        /// <summary>
        /// By default the message is sent as version 4, advertising 3 as the response version. A
        /// working branch id of -1 is sent when none is set.
        /// </summary>
        public byte Version = 4;
        public byte MaxResponseVersion = 3;
        public Codice.CM.Common.RepId RepId;
        public Codice.CM.Common.ListLockOptions Options;
        public long WorkingBranchId = -1L;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer, Version);

            // MaxResponseVersion is placed directly after the version byte, ahead of RepId, and
            // only when the version is at least 4.
            if (Version >= 4)
                writer.WriteByte(MaxResponseVersion);
 
            // Each early return stops the message at the last field its version defines.
            // Deserialize checks the same thresholds in the same order.
            if (Version == 0)
                return;

            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);

            if (Version == 1)
                return;

            // Options travels as a single byte.
            writer.WriteByte((byte)Options);

            if (Version == 2)
                return;

            // This field is reached only for version 3 and above, including version 4.
            writer.WriteInt64(WorkingBranchId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // The accepted version range passed here is 0 to 4, matching the highest version
            // Serialize writes by default.
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 0, 4);

            // Senders older than version 4 do not send this byte, so it is set to 0 and nothing is
            // read.
            MaxResponseVersion = Version >= 4 ? reader.ReadByte() : (byte)0;

            // For each older version, the fields it does not carry are filled with defaults:
            // RepId.Invalid, OnlyLocked and -1.
            if (Version == 0)
            {
                RepId = Codice.CM.Common.RepId.Invalid;
                Options = Codice.CM.Common.ListLockOptions.OnlyLocked;
                WorkingBranchId = -1L;
                return;
            }

            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);

            // Version 1 carries only the repository, so Options falls back to OnlyLocked.
            if (Version == 1)
            {
                Options = Codice.CM.Common.ListLockOptions.OnlyLocked;
                WorkingBranchId = -1L;
                return;
            }

            // The byte is cast straight back to ListLockOptions, mirroring the single-byte write.
            Options = (Codice.CM.Common.ListLockOptions)reader.ReadByte();

            if (Version == 2)
            {
                WorkingBranchId = -1L;
                return;
            }

            // Versions 3 and 4 both end with the working branch id.
            WorkingBranchId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// The per-lock layout grows with the version. Version 0 sends only the GUID and three strings,
    /// versions 1 and 2 add ids, status and time, and version 3 adds the workspace GUID as its own
    /// field.
    /// </summary>
    public class LocksListResponseMessage : INetworkMessage
    {
        /// <summary>
        /// By default responses are written as version 3, so the workspace GUID travels separately
        /// from the workspace name.
        /// </summary>
        public byte Version = 3;
        public List<Codice.CM.Common.LockInfo> Locks;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);

            writer.WriteInt32(Locks.Count);


            for (int i = 0; i < Locks.Count; ++i)
            {
                // Below version 3 there is no separate GUID field. Instead, the name is passed
                // through AppendWkIdToName together with the GUID, and TryGetWkIdFromWkName later
                // splits the result back apart.
                string wkName = Version < 3 ? 
                    ItemHandlerMessagesSerialization.Lock.AppendWkIdToName(Locks[i].WkName, Locks[i].WkGuid) :
                    Locks[i].WkName;

                Codice.CM.Common.Serialization.SerializedObjectManager.SerializeGUID(Locks[i].ItemGuid, writer);
                writer.WriteString(Locks[i].CmPath);
                writer.WriteString(Locks[i].SEIDData);
                writer.WriteString(wkName);

                // Version 0 stops after the four leading values.
                if (Version == 0)
                    continue;

                // Versions 1 and above append the repository, item, destination and holder ids,
                // the status byte and the UTC ticks, in this order.
                Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(Locks[i].RepId, writer);
                writer.WriteInt64(Locks[i].ItemId);
                writer.WriteInt64(Locks[i].DestinationBranchId);
                writer.WriteInt64(Locks[i].DestinationRevisionId);
                writer.WriteInt64(Locks[i].HolderBranchId);
                writer.WriteInt64(Locks[i].HolderRevisionId);
                writer.WriteByte((byte)Locks[i].Status);
                writer.WriteInt64(Locks[i].UtcTicks);

                // Only version 3 goes on to write the workspace GUID.
                if (Version < 3)
                    continue;

                Codice.CM.Common.Serialization.SerializedObjectManager.SerializeGUID(Locks[i].WkGuid, writer);
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // Any version from 0 to 3 is accepted here, each handled by the branches below.
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 0, 3);

            int numLocks = reader.ReadInt32();
            Locks = new List<Codice.CM.Common.LockInfo>();

            for (int i = 0; i < numLocks; ++i)
            {
                Guid itemGuid = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeGUID(reader);
                string cmPath = reader.ReadString();
                string seidData = reader.ReadString();
                string wkName = reader.ReadString();

                // These defaults stand for fields a version 0 sender does not include. Ids and
                // ticks default to -1, status to Locked, and the workspace GUID to empty.
                Codice.CM.Common.RepId repId = Codice.CM.Common.RepId.Invalid;
                long itemId = -1L;
                long destinationBranchId = -1L;
                long destinationChangesetNum = -1L;
                long holderBranchId = -1L;
                long holderChangesetNum = -1L;
                long utcTicks = -1;
                Codice.CM.Common.LockInfo.LockStatus lockStatus = Codice.CM.Common.LockInfo.LockStatus.Locked;
                Guid wkGuid = Guid.Empty;

                if (Version != 0)
                {
                    repId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
                    itemId = reader.ReadInt64();
                    destinationBranchId = reader.ReadInt64();
                    destinationChangesetNum = reader.ReadInt64();
                    holderBranchId = reader.ReadInt64();
                    holderChangesetNum = reader.ReadInt64();
                    lockStatus = (Codice.CM.Common.LockInfo.LockStatus)reader.ReadByte();
                    utcTicks = reader.ReadInt64();
                }

                string wkNameCleaned;
                // For versions below 3, the code tries to recover the GUID from the combined name.
                // If that fails, both the name and the empty wkGuid stay unchanged.
                if (Version < 3 && TryGetWkIdFromWkName(wkName, out wkNameCleaned, out wkGuid))
                    wkName = wkNameCleaned;

                // For version 3 the GUID is read from its own field after the ticks, matching
                // where Serialize writes it.
                if (Version >= 3)
                    wkGuid = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeGUID(reader);

                Locks.Add(new Codice.CM.Common.LockInfo(repId, itemId,
                    itemGuid, destinationBranchId, destinationChangesetNum, holderBranchId,
                    holderChangesetNum, lockStatus, cmPath, seidData, wkName, wkGuid, utcTicks));
            }
        }

        /// <summary>
        /// Splits a "name:guid" string on ':'. It succeeds only when exactly two non-empty parts
        /// remain and the second parses as a GUID. For example, "build:&lt;guid&gt;" gives "build"
        /// plus that GUID, while "a:b:&lt;guid&gt;" yields three parts and fails.
        /// </summary>
        static bool TryGetWkIdFromWkName(string lockWkName, out string cleanWkName, out Guid wkGuid)
        {
            // RemoveEmptyEntries drops empty pieces, so "name::<guid>" still produces two parts.
            string[] parts = lockWkName.Split(
                new char[] { ':' },
                StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2 &&
                Guid.TryParse(parts[1], out wkGuid))
            {
                cleanWkName = parts[0];
                return true;
            }

            // Both out values are reset on failure, so callers get a null name and Guid.Empty.
            cleanWkName = null;
            wkGuid = Guid.Empty;
            return false;
        }
    }

    /// <summary>
    /// Unlike the other marker messages, this one defaults to version 1 and reads its version with
    /// DeserializeCheckVersionOne. After the version, it carries the repository and the marker
    /// description.
    /// </summary>
    public class CheckMarkerExistsMessage : INetworkMessage
    {
        public byte Version = 1;
        public Codice.CM.Common.RepId RepId;
        public Codice.CM.Common.MarkerInfo MarkerInfo;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
        }
    }

    /// <summary>
    /// The layout is version, repository id, then the marker as written by
    /// SerializeSingleMarkerInfo.
    /// </summary>
    public class CreateMarkerMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;
        public Codice.CM.Common.MarkerInfo MarkerInfo;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
        }
    }

    /// <summary>
    /// The layout is the same as CreateMarkerMessage, plus an unsigned 64-bit UtcTimeTicks value
    /// appended after the marker info.
    /// </summary>
    public class CreateMarkerWithUtcTimeTicksMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;
        public Codice.CM.Common.MarkerInfo MarkerInfo;
        public ulong UtcTimeTicks;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
            writer.WriteUInt64(UtcTimeTicks);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }
    }

    /// <summary>
    /// The layout is version, repository id, then the marker id as an Int64.
    /// </summary>
    public class DeleteMarkerMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;
        public long MarkerId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(MarkerId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// The layout is version, repository id, marker id, then the new name string, read back in the
    /// same order.
    /// </summary>
    public class RenameMarkerMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;
        public long MarkerId;
        public string NewName;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(MarkerId);
            writer.WriteString(NewName);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }

    /// <summary>
    /// The layout is version, repository id, marker id, then the changeset id. Both ids are Int64,
    /// read back in the same order.
    /// </summary>
    public class MarkChangesetMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;
        public long MarkerId;
        public long CsetId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer,
                Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(MarkerId);
            writer.WriteInt64(CsetId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
            CsetId = reader.ReadInt64();
        }
    }
}
