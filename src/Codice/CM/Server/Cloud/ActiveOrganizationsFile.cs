/*
 * Keeps a set of organization ids in a binary file made only of 4-byte unsigned integers, with no
 * header. AppendActiveOrganizations reads every stored id, removes each one from the caller's set,
 * and then appends whatever remains at the end of the same stream. Since the caller's set holds no
 * duplicates, ids written by that method are not repeated in the file. ReadActiveOrganizations
 * returns the stored ids in file order, or null when the file does not exist.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Codice.CM.Server.Cloud
{
    public static class ActiveOrganizationsFile
    {
        public static void AppendActiveOrganizations(
            HashSet<uint> newActiveOrganizations,
            string filePath)
        {
            // FileShare.Read lets other readers open the file while it is being updated, but
            // blocks other writers.
            using (FileStream fStream = new FileStream(
                filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
            {
                // The reader is created with leaveOpen set to true, so disposing it does not close
                // fStream, which the writer still needs; once the loop ends the position is at end
                // of file, so the writes that follow append.
                using (BinaryReader reader = new BinaryReader(fStream, DATA_ENCODING, true))
                {
                    // A trailing partial record, where the length is not a multiple of 4, makes
                    // ReadUInt32 throw EndOfStreamException.
                    while (fStream.Position < fStream.Length)
                    {
                        // This changes the caller's set: on return it holds only the ids that were
                        // not already in the file.
                        newActiveOrganizations.Remove(ReadOrgId(reader));
                    }
                }

                // When nothing is new the file is not written to, although OpenOrCreate may have
                // created it empty.
                if (newActiveOrganizations.Count == 0)
                    return;

                using (BinaryWriter writer = new BinaryWriter(fStream, DATA_ENCODING))
                {
                    foreach (uint newOrg in newActiveOrganizations)
                    {
                        writer.Write(newOrg);
                    }
                }
            }
        }

        public static List<uint> ReadActiveOrganizations(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            using (FileStream fStream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (BinaryReader reader = new BinaryReader(fStream, DATA_ENCODING))
                {
                    // The capacity is one entry per 4 bytes; for example, a 12-byte file gives 3
                    // ids.
                    List<uint> result = new List<uint>((int)(fStream.Length / 4));

                    while (fStream.Position < fStream.Length)
                    {
                        result.Add(ReadOrgId(reader));
                    }

                    return result;
                }
            }
        }

        static uint ReadOrgId(BinaryReader reader)
        {
            return reader.ReadUInt32();
        }

        static readonly Encoding DATA_ENCODING = new UTF8Encoding(false, true);
    }
}
