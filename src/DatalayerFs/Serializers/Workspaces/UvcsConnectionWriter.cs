/*
 * Appends connection rows and edits them in place. Each edit goes through Update, which passes
 * RowFile the id condition from UvcsConnectionReader.ById, the UvcsConnectionReader.IsLive check
 * and a ref lambda. That lambda changes only the fields its method owns, plus
 * LastWriteUtcTimeStamp, whose value the caller supplies. Deletion does not remove the row: it
 * overwrites the id with Guid.Empty, so the slot stays in the file and UvcsConnectionRow.IsEmpty
 * then reports it as deleted.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.Serializers.Workspaces
{
    /// <summary>
    /// Writes and edits UvcsConnectionRow rows. Every change also sets the time of last write.
    /// </summary>
    internal static class UvcsConnectionWriter
    {
        internal static void Write(ref UvcsConnectionRow row, IMemoryMappedStorageFile file)
        {
            RowFile<UvcsConnectionRow>.Append(ref row, file);
        }

        internal static void UpdateLocation(
            Guid id, long nameOffset, long pathOffset, long timestamp, IMemoryMappedStorageFile file)
        {
            // The lambda captures the arguments and writes them into the row that RowFile passes
            // by reference, so the change lands in the stored row and not in a copy.
            Update(id, file, (ref UvcsConnectionRow r) =>
            {
                r.NameOffset = nameOffset;
                r.PathOffset = pathOffset;
                r.LastWriteUtcTimeStamp = timestamp;
            });
        }

        internal static void UpdateTarget(
            Guid id, int targetId, byte targetType, int loadedChangesetId, long timestamp, IMemoryMappedStorageFile file)
        {
            Update(id, file, (ref UvcsConnectionRow r) =>
            {
                r.TargetId = targetId;
                r.TargetType = targetType;
                r.LoadedChangesetId = loadedChangesetId;
                r.LastWriteUtcTimeStamp = timestamp;
            });
        }

        internal static void UpdateMetadata(
            Guid id,
            long targetServerOffset,
            RepId targetRepId,
            int targetId,
            byte targetType,
            int loadedChangesetId,
            byte workspaceType,
            int metadataId,
            long timestamp,
            IMemoryMappedStorageFile file)
        {
            Update(id, file, (ref UvcsConnectionRow r) =>
            {
                r.TargetServerOffset = targetServerOffset;
                // A RepId is split into its two parts, Id and DeprecatedModuleId, one for each of
                // the two uint fields.
                r.TargetRepId = targetRepId.Id;
                r.TargetRepModuleId = targetRepId.DeprecatedModuleId;
                r.TargetId = targetId;
                r.TargetType = targetType;
                r.LoadedChangesetId = loadedChangesetId;
                r.WorkspaceType = workspaceType;
                r.MetadataId = metadataId;
                r.LastWriteUtcTimeStamp = timestamp;
            });
        }

        /// <summary>
        /// Deletes the connection and returns its row as it was (UvcsConnectionRow.Empty when
        /// there is none).
        /// </summary>
        internal static UvcsConnectionRow DeleteUvcsConnection(Guid id, IMemoryMappedStorageFile file)
        {
            // Stays Empty, with MetadataId -1 and an empty id, if the lambda is never called.
            UvcsConnectionRow result = UvcsConnectionRow.Empty;

            Update(id, file, (ref UvcsConnectionRow r) =>
            {
                // The copy is taken before the id is cleared, so the returned row still carries
                // the deleted connection's id.
                result = r;

                unsafe
                {
                    fixed (byte* rowId = r.Id)
                        WriteGuid.ToRowField(Guid.Empty, rowId);
                }
            });

            return result;
        }

        static void Update(Guid id, IMemoryMappedStorageFile file, RowUpdater<UvcsConnectionRow> update)
        {
            RowFile<UvcsConnectionRow>.Update(UvcsConnectionReader.ById(id), file, UvcsConnectionReader.IsLive, update);
        }
    }
}
