/*
 * Loads the single internal info record of a repository from a locked file, reading the fields in
 * the order RepositoryInternalInfoWriter writes them.
 */
using System;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads the internal info file of a repository (see RepositoryInternalInfoRow).
    /// </summary>
    internal static class RepositoryInternalInfoReader
    {
        /// <summary>
        /// RepositoryInternalInfoRow.Empty when nothing is written yet.
        /// </summary>
        internal static RepositoryInternalInfoRow Read(LockedStorageFile file)
        {
            long length;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out length);
            try
            {
                // A file with nothing past the reader's position holds no record, so the Empty row
                // is returned instead of reading past the end.
                if (reader.GetInnerStream().Position >= length)
                    return RepositoryInternalInfoRow.Empty;

                RepositoryInternalInfoRow row = new RepositoryInternalInfoRow();
                row.Id = reader.ReadUInt32();
                row.DeprecatedModuleId = reader.ReadUInt32();
                row.OwnerId = reader.ReadInt32();
                row.Guid = new Guid(reader.ReadBytes(16));
                row.Type = reader.ReadByte();
                row.Name = reader.ReadString();
                return row;
            }
            finally
            {
                // Runs on the early return and on a failed read too, so the reader is always
                // handed back.
                file.ReleaseReader(reader);
            }
        }
    }
}
