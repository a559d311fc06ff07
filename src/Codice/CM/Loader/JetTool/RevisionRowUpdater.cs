/*
 * Migrates a repository's revision table from 57-byte rows to 61-byte rows by adding a zeroed
 * Int32 at the end of each row, and rebuilds the id index to match. Both files begin with a
 * 10-byte header: an Int16 version and an Int64 data offset. Update loads every old row into
 * memory first, because ConvertOldRevisions recreates revisions.dat and so wipes it. Each
 * rewritten file is padded with zeroes up to the length it had before.
 */
using System.Collections.Generic;
using System.IO;

using DatalayerFs.Serializers;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Loader.JetTool
{
    internal class RevisionRowUpdater
    {
        internal static void Update(string repoBasePath)
        {
            List<OldRevisionRow> oldRevisions = LoadRevisions(repoBasePath);

            WriteIndexes(oldRevisions, repoBasePath);

            ConvertOldRevisions(oldRevisions, repoBasePath);
        }

        static unsafe List<OldRevisionRow> LoadRevisions(string basePath)
        {
            List<OldRevisionRow> result = new List<OldRevisionRow>();

            string revisionFile = Path.Combine(basePath, "revisions", "revisions.dat");
            OverheadFileData revisionFileData = GetOverheadFileData(revisionFile);

            byte[] fileBytes = File.ReadAllBytes(revisionFile);
            fixed (byte* bytes = fileBytes)
            {
                // Old rows are 57 bytes long and packed from the end of the header (byte 10) up to
                // the stored data offset.
                for (long i = 10;
                    i < revisionFileData.DataOffset;
                    i += 57)
                {
                    // Copies the bytes at position i into an OldRevisionRow struct, so the struct
                    // layout has to match the on-disk row.
                    OldRevisionRow revOld = *(OldRevisionRow*)(bytes + i);
                    result.Add(revOld);
                }
            }

            return result;
        }

        static void WriteIndexes(List<OldRevisionRow> oldRevisions, string repoBasePath)
        {
            string revIdxFile = Path.Combine(repoBasePath, "revisions", "revisions.idx");
            OverheadFileData idxFileData = GetOverheadFileData(revIdxFile);

            // Every index entry points at where its row will begin in the converted revisions.dat,
            // where rows take 61 bytes, not 57.
            long idOffset = 10;

            PlasticBinaryWriter writer = new PlasticBinaryWriter(File.Create(revIdxFile));
            try
            {
                writer.WriteInt16(idxFileData.Version);
                writer.WriteInt64(idxFileData.DataOffset);
                // Entries follow list order, so entry i gets offset 10 + i * 61; for example, the
                // third row (i = 2) gets 132.
                for (int rev = 0; rev < oldRevisions.Count; rev++)
                {
                    writer.WriteInt32(oldRevisions[rev].Id);
                    writer.WriteInt64(idOffset);

                    idOffset += 61;
                }

                // Pads to the old idx file length, so the file does not shrink below its previous
                // size.
                FillRemainingSizeWithZeroes(writer, idxFileData.FileSize);
            }
            finally
            {
                writer.CloseFile();
            }
        }

        static unsafe void ConvertOldRevisions(List<OldRevisionRow> oldRevisions, string repoBasePath)
        {
            string revisionFile = Path.Combine(repoBasePath, "revisions", "revisions.dat");
            // The header is read before File.Create truncates the file, so the old version and
            // data offset survive.
            OverheadFileData revisionFileData = GetOverheadFileData(revisionFile);

            PlasticBinaryWriter writer = new PlasticBinaryWriter(File.Create(revisionFile));
            try
            {
                writer.WriteInt16(revisionFileData.Version);
                // Each row grows by 4 bytes, so the data offset moves by 4 per row; for example, 2
                // rows filling an old area ending at 124 (10 + 2 × 57) give 132 (10 + 2 × 61).
                writer.WriteInt64(revisionFileData.DataOffset + oldRevisions.Count * sizeof(int));

                for (int i = 0; i < oldRevisions.Count; i++)
                {
                    OldRevisionRow oldRev = oldRevisions[i];
                    writer.WriteInt32(oldRev.Id);

                    WriteArray(writer, oldRev.Guid, 16);

                    writer.WriteInt32(oldRev.ItemId);
                    writer.WriteInt32(oldRev.ParentId);
                    writer.WriteInt32(oldRev.ChangesetId);
                    writer.WriteByte(oldRev.Type);
                    writer.WriteInt64(oldRev.Size);

                    WriteArray(writer, oldRev.Hash, 16);

                    // The 4 bytes added to each row are written as zero.
                    writer.WriteInt32(0);
                }

                FillRemainingSizeWithZeroes(writer, revisionFileData.FileSize);
            }
            finally
            {
                writer.CloseFile();
            }
        }

        static unsafe void WriteArray(PlasticBinaryWriter writer, byte* data, int size)
        {
            for (int n = 0; n < size; n++)
                writer.WriteByte(data[n]);
        }

        static OverheadFileData GetOverheadFileData(string path)
        {
            long fileSize = new FileInfo(path).Length;

            PlasticBinaryReader reader = new PlasticBinaryReader(File.OpenRead(path));
            try
            {
                // Reads the header in file order: Int16 version first, then the Int64 data offset.
                return new OverheadFileData(reader.ReadInt16(), reader.ReadInt64(), fileSize);
            }
            finally
            {
                reader.Close();
            }
        }

        static void FillRemainingSizeWithZeroes(PlasticBinaryWriter writer, long dataOffset)
        {
            while (writer.GetWrittenBytes() < dataOffset)
                writer.WriteByte(0);
        }

        class OverheadFileData
        {
            internal short Version;
            internal long DataOffset;
            internal long FileSize;

            internal OverheadFileData(short version, long dataOffset, long fileSize)
            {
                Version = version;
                DataOffset = dataOffset;
                FileSize = fileSize;
            }
        }
    }
}
