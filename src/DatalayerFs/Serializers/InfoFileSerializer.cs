/*
 * Stores one record per info file: two Int32 values followed by two strings, always written
 * together. Readers and writers are taken from the LockedStorageFile and then released, committed
 * or rolled back in finally and catch blocks. Each Update method reads the current record, changes
 * one field and writes the whole record back, so a field that was never set reads as its default.
 */
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads and writes an info file: Int32 DbVersion, Int32 OwnerId, then the Data and License
    /// strings. Every change writes the whole content again.
    /// </summary>
    internal static class InfoFileSerializer
    {
        internal static bool IsInfoWritten(LockedStorageFile file)
        {
            long length;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out length);
            try
            {
                // Info exists when the reader is positioned before the content length; an empty
                // file has nothing past that point.
                return reader.GetInnerStream().Position < length;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// A file with no info yet reads as version 0, with no owner.
        /// </summary>
        internal static InfoData Read(LockedStorageFile file)
        {
            long length;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out length);
            try
            {
                // With no content the defaults are returned: version 0, owner 0 and empty strings.
                if (reader.GetInnerStream().Position >= length)
                    return new InfoData(0);

                // Fields are read in the same order Write writes them, so changing one order means
                // changing the other.
                InfoData result = new InfoData(reader.ReadInt32());
                result.OwnerId = reader.ReadInt32();
                result.Data = reader.ReadString();
                result.License = reader.ReadString();
                return result;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        internal static void Write(InfoData info, LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();
            try
            {
                writer.WriteInt32(info.DbVersion);
                writer.WriteInt32(info.OwnerId);
                // Null strings are written as empty ones, so Read never returns null for Data or
                // License.
                writer.WriteString(info.Data ?? string.Empty);
                writer.WriteString(info.License ?? string.Empty);
                file.CommitForReset(writer, true);
            }
            catch
            {
                // On any failure the reset is rolled back and the exception rethrown, so a
                // half-written record is never committed.
                file.RollbackForReset(writer);
                throw;
            }
        }

        internal static void UpdateVersion(int version, LockedStorageFile file)
        {
            // Reading first keeps the other three fields, because Write replaces the whole
            // content.
            InfoData info = Read(file);
            info.DbVersion = version;
            Write(info, file);
        }

        internal static void UpdateOwner(int ownerId, LockedStorageFile file)
        {
            InfoData info = Read(file);
            info.OwnerId = ownerId;
            Write(info, file);
        }

        internal static void UpdateData(string data, LockedStorageFile file)
        {
            InfoData info = Read(file);
            info.Data = data;
            Write(info, file);
        }

        internal static void UpdateLicense(string license, LockedStorageFile file)
        {
            InfoData info = Read(file);
            info.License = license;
            Write(info, file);
        }
    }
}
