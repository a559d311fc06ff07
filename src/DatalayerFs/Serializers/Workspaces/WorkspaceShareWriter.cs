/*
 * Appends share rows and deletes them by marking. A delete sets UserId to -1 only on rows that
 * match the condition and are still live, so each row keeps its slot in the file.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.Serializers.Workspaces
{
    /// <summary>
    /// Writes WorkspaceShareRow rows. A deleted row keeps its place with a UserId of -1.
    /// </summary>
    internal static class WorkspaceShareWriter
    {
        internal static void Write(ref WorkspaceShareRow row, IMemoryMappedStorageFile file)
        {
            RowFile<WorkspaceShareRow>.Append(ref row, file);
        }

        internal static void Write(Codice.CM.Common.RepId repId, int userId, long nameOffset, IMemoryMappedStorageFile file)
        {
            WorkspaceShareRow row = new WorkspaceShareRow();
            // Passing a userId of -1 would make the new row read as deleted straight away.
            row.UserId = userId;
            // The RepId is stored as its two parts, Id and DeprecatedModuleId.
            row.RepId = repId.Id;
            row.RepDeprecatedModuleId = repId.DeprecatedModuleId;
            row.NameOffset = nameOffset;

            Write(ref row, file);
        }

        internal static void Delete(IFindCondition<WorkspaceShareRow> condition, IMemoryMappedStorageFile file)
        {
            RowFile<WorkspaceShareRow>.Update(
                condition, file, WorkspaceShareReader.IsLive, (ref WorkspaceShareRow r) => r.UserId = -1);
        }
    }
}
