/*
 * Persists the queue of repositories awaiting blob migration from Collab as two text files in the
 * cloud config folder: a pending list and a completed log, each holding one colon-separated line
 * per request. Save, Read and Complete each hold one lock for the whole file operation. That lock
 * is a StandardMemoryLock, or on multi-instance servers a MultiInstanceLock on a path under the
 * share folder. Complete moves an entry by rewriting the pending file without it and then
 * appending it to the completed file. The nested Store class does the file work without locking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

namespace DatalayerFs.Cloud
{
    public class StoreReposToMigrateBlobsFromCollab
    {
        internal StoreReposToMigrateBlobsFromCollab(ShareFolder shareFolder, string cloudConfigFolder, bool bIsMultiInstance)
        {
            // Both lock kinds are used only through Acquire and Release, each paired in a finally
            // block.
            mLock = !bIsMultiInstance ?
                (ILock)new StandardMemoryLock() :
                new MultiInstanceLock(shareFolder.GetServerLockPathForObject("pendingcollabrepos"));

            mPendingFilePath = Path.Combine(cloudConfigFolder, "pendingcollabrepos.conf");
            mCompletedFilePath = Path.Combine(cloudConfigFolder, "completedcollabrepos.conf");
        }

        internal void Save(List<MigrationRequest> requests)
        {
            mLock.Acquire();

            try
            {
                Store.Save(requests, mPendingFilePath);
            }
            finally
            {
                mLock.Release();
            }
        }

        internal List<MigrationRequest> Read()
        {
            mLock.Acquire();

            try
            {
                return Store.Read(mPendingFilePath);
            }
            finally
            {
                mLock.Release();
            }
        }

        internal void Complete(MigrationRequest request)
        {
            mLock.Acquire();

            try
            {
                // A missing pending entry is only logged, and the request is still appended to the
                // completed file.
                if (!Store.Remove(request.OrgId, request.RepId, mPendingFilePath))
                {
                    mLog.WarnFormat(
                        "The rep_{0}@org:{1} could not be removed from file '{2}'", request.RepId, request.OrgId, mPendingFilePath);
                }

                Store.Append(request, mCompletedFilePath);
            }
            finally
            {
                mLock.Release();
            }
        }

        const char SEPARATOR = ':';
        readonly ILock mLock;
        readonly string mPendingFilePath;
        readonly string mCompletedFilePath;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        public readonly struct MigrationRequest
        {
            public readonly uint OrgId;
            public readonly RepId RepId;
            public readonly int RevisionsCount;
            public readonly long TotalBytes;

            public MigrationRequest(uint orgId, RepId repId, int revisionsCount, long totalBytes)
            {
                OrgId = orgId;
                RepId = repId;
                RevisionsCount = revisionsCount;
                TotalBytes = totalBytes;
            }

            /// <summary>
            /// Assigned to the out parameter before parsing, so failed parses hand back
            /// RepId.Invalid and zero counts.
            /// </summary>
            internal static readonly MigrationRequest Empty = new MigrationRequest(0, RepId.Invalid, 0, 0);
        }

        public static class Store
        {
            public static void Save(List<MigrationRequest> requests, string filePath)
            {
                if (string.IsNullOrEmpty(filePath))
                    return;

                // Overwrites the whole file. An empty list leaves an empty file, and a null or
                // empty path does nothing.
                using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    foreach (var request in requests)
                    {
                        WriteEntry(request, writer);
                    }
                }
            }

            public static void Append(MigrationRequest request, string filePath)
            {
                if (string.IsNullOrEmpty(filePath))
                    return;

                // Append mode adds one line at the end, creating the file if it does not exist.
                using (var writer = new StreamWriter(filePath, true, Encoding.UTF8))
                {
                    WriteEntry(request, writer);
                }
            }

            public static List<MigrationRequest> Read(string filePath)
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return new List<MigrationRequest>();

                List<MigrationRequest> result = new List<MigrationRequest>();

                using (var reader = new StreamReader(filePath, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Lines starting with # are skipped. Lines that fail to parse are logged
                        // and skipped, so one bad line does not fail the whole read.
                        if (line.StartsWith("#"))
                            continue;

                        if (TryParseLine(line, out MigrationRequest migrationRequest))
                            result.Add(migrationRequest);
                        else
                            mLog.WarnFormat("The line '{0}' could not be parsed from file '{1}'", line, filePath);
                    }
                }

                return result;
            }

            public static bool Remove(uint orgId, RepId repId, string filePath)
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return false;

                // The file is rewritten only from the entries that parsed, so comment lines and
                // unparsable lines are not written back. Every matching entry is dropped, not just
                // the first.
                List<MigrationRequest> requests = Read(filePath);
                // A file with no parsable entries returns false and is left untouched.
                if (requests.Count == 0)
                    return false;

                bool wasRequestFound = false;

                using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    foreach (var request in requests)
                    {
                        if (request.OrgId == orgId && request.RepId.Equals(repId))
                        {
                            wasRequestFound = true;
                            continue;
                        }

                        WriteEntry(request, writer);
                    }
                }

                return wasRequestFound;
            }

            static bool TryParseLine(string line, out MigrationRequest request)
            {
                request = MigrationRequest.Empty;

                // RemoveEmptyEntries collapses repeated separators. The org id and RepId fields
                // are required. Count and bytes are read only when there are exactly four fields:
                // for example, org 7, a repository, 40 and 1024 give count 40 and 1024 bytes. With
                // two, three, or five or more fields, both stay 0 and any extra fields are
                // ignored.
                string[] strSplitArr = line.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);

                if (strSplitArr.Length < 2)
                    return false;

                if (!uint.TryParse(strSplitArr[0], out uint orgId))
                    return false;

                if (!RepIdParser.TryParse(strSplitArr[1].AsSpan(), out RepId repId))
                    return false;

                int count = 0;
                long totalBytes = 0;

                if (strSplitArr.Length == 4)
                {
                    if (!int.TryParse(strSplitArr[2], out count))
                        return false;

                    if (!long.TryParse(strSplitArr[3], out totalBytes))
                        return false;
                }

                request = new MigrationRequest(orgId, repId, count, totalBytes);

                return true;
            }

            static void WriteEntry(MigrationRequest request, StreamWriter writer)
            {
                // Always writes all four fields, in the order TryParseLine reads them back.
                writer.WriteLine(string.Join(SEPARATOR, request.OrgId, request.RepId, request.RevisionsCount, request.TotalBytes));
            }
        }
    }
}
