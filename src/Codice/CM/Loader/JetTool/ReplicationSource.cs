/*
 * Lists and edits the rows of a replication source file, each row being an Int32 id, a 16-byte
 * guid, a repository name and a server name. Both entry points open the file through
 * LockedStorageFile and load every row with ReadAll. Read prints the rows, while ReplaceServer
 * writes them all to a sibling file ending in ".new", swapping the server on matching rows. The
 * original file is left as it was.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common.Serialization;
using static Codice.CM.Server.SilentActiveAlertChannel;
using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetTool
{
    internal class ReplicationSource
    {
        internal static void Read(string path)
        {
            LockedStorageFile lockedFile = LockedStorageFile.Build(path, 1, SilentActiveAlertTopic.Instance);

            List<ReplicationSourceRow> lst = ReadAll(lockedFile);

            foreach(var row in lst)
            {
                Console.WriteLine("{0} {1}@{2}", row.Id, row.Repository, row.Server);
            }
        }

        internal static void ReplaceServer(string path, string oldServer, string newServer)
        {
            LockedStorageFile lockedFile = LockedStorageFile.Build(path, 1, SilentActiveAlertTopic.Instance);
            List<ReplicationSourceRow> lst = ReadAll(lockedFile);

            // Matching is exact and case-sensitive; when no row names oldServer, the method
            // returns before any ".new" file is created.
            if(lst.FindIndex(r => r.Server.Equals(oldServer)) == -1)
            {
                Console.WriteLine("The server '{0}' was not found in the file {1}", oldServer, path);
                return;
            }

            string newFile = path + ".new";
            LockedStorageFile.Create(newFile, 1);
            LockedStorageFile newLockedFile = LockedStorageFile.Build(newFile, 1, SilentActiveAlertTopic.Instance);
            PlasticBinaryWriter writer = newLockedFile.AcquireBinaryWriterForAppend();

            // On any write failure the append is rolled back and the exception rethrown, so the
            // success message below is printed only after a commit.
            try
            {
                foreach (var row in lst)
                {
                    // Fields are written in the order Read(ref, reader) consumes them, which keeps
                    // the new file readable by ReadAll.
                    writer.WriteInt32(row.Id);
                    writer.WriteBytes(row.Guid);
                    writer.WriteString(row.Repository);

                    if (row.Server != oldServer)
                    {
                        writer.WriteString(row.Server);
                        continue;
                    }

                    writer.WriteString(newServer);
                    Console.WriteLine("Updated server for entry {0} {1}@{2}", row.Id, row.Repository, newServer);
                }

                newLockedFile.CommitForAppend(writer);
            }
            catch
            {
                newLockedFile.RollbackForAppend(writer);
                throw;
            }

            Console.WriteLine("Updated the server '{0}' by '{1}' in the file {2}", oldServer, newServer, newFile);
        }

        private static List<ReplicationSourceRow> ReadAll(LockedStorageFile file)
        {
            List<ReplicationSourceRow> retVal = new List<ReplicationSourceRow>();
            ReplicationSourceRow row = ReplicationSourceRow.Empty;

            PlasticBinaryReader reader = file.AcquireBinaryReader(out long fileSize);
            try
            {
                // Rows are read back to back until the reader reaches the size reported when it
                // was acquired.
                while(reader.Position < fileSize)
                {
                    Read(ref row, reader);
                    retVal.Add(row);
                }

                return retVal;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Must stay in step with the writes in ReplaceServer.
        /// </summary>
        private static void Read(ref ReplicationSourceRow row, PlasticBinaryReader reader)
        {
            row.Id = reader.ReadInt32();
            row.Guid = reader.ReadBytes(16);
            row.Repository = reader.ReadString();
            row.Server = reader.ReadString();
        }
    }
}
