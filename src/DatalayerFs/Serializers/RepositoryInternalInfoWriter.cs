/*
 * Replaces a repository's internal info file with one record, written through a reset writer that
 * is committed once every field is written and rolled back otherwise.
 */
using System;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes the internal info file of a repository (see RepositoryInternalInfoRow), replacing
    /// what it held.
    /// </summary>
    internal static class RepositoryInternalInfoWriter
    {
        internal static void Write(
            uint id,
            uint deprecatedModuleId,
            int ownerId,
            Guid guid,
            byte type,
            string name,
            LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();
            try
            {
                writer.WriteUInt32(id);
                writer.WriteUInt32(deprecatedModuleId);
                writer.WriteInt32(ownerId);
                // Guid.ToByteArray order, the order the reader passes to the Guid constructor.
                writer.WriteBytes(guid.ToByteArray());
                writer.WriteByte(type);
                writer.WriteString(name ?? string.Empty);
                file.CommitForReset(writer, true);
            }
            catch
            {
                // Undoes the partial reset before the exception goes on to the caller.
                file.RollbackForReset(writer);
                throw;
            }
        }
    }
}
