/*
 * Reads share rows through RowFile. Read and ReadFirst both pass IsLive, and ReadAll goes through
 * Read, so rows deleted by WorkspaceShareWriter.Delete are left out.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.Serializers.Workspaces
{
    /// <summary>
    /// Reads WorkspaceShareRow rows. A deleted row keeps its place with a UserId of -1.
    /// </summary>
    internal static class WorkspaceShareReader
    {
        internal static List<WorkspaceShareRow> Read(IFindCondition<WorkspaceShareRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<WorkspaceShareRow>.Read(condition, file, IsLive);
        }

        internal static List<WorkspaceShareRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static WorkspaceShareRow ReadFirst(IFindCondition<WorkspaceShareRow> condition, IMemoryMappedStorageFile file)
        {
            // WorkspaceShareRow.Empty is passed to ReadFirst as its fallback row.
            return RowFile<WorkspaceShareRow>.ReadFirst(condition, file, IsLive, WorkspaceShareRow.Empty);
        }

        internal static bool IsLive(ref WorkspaceShareRow row)
        {
            // A row is live unless its UserId is -1, the value that Empty holds.
            return !WorkspaceShareRow.IsEmpty(ref row);
        }
    }
}
