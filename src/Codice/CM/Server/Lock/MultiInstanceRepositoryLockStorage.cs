/*
 * Keeps lock state shared between server processes as files in one folder, one file per
 * transaction. Access is guarded by a MultiInstanceLock on a separate lock file. Each file holds
 * the owner's process id and start time, followed by the exclusive and then the shared lock names.
 * Reading every file yields the caller's own locks and those of all other transactions. Empty
 * files are deleted during the read, as are files whose process no longer runs or started at a
 * different second, so locks left by stopped processes disappear. The builder places the folder
 * and lock file per organization and repository.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.Lock
{
    public class MultiInstanceRepositoryLockStorage : IRepositoryLockStorage
    {
        /// <summary>
        /// The start time is cut to whole seconds so it equals the value IsAbandonedTransaction
        /// computes for this process from another instance.
        /// </summary>
        public MultiInstanceRepositoryLockStorage(string folder, string lockFile)
        {
            mFolder = folder;
            mSyncLock = new MultiInstanceLock(lockFile);
            using (System.Diagnostics.Process thisProcess = System.Diagnostics.Process.GetCurrentProcess())
            {
                mPid = thisProcess.Id;
                mStartTime = GetTruncatedMilisecondsTicks(thisProcess.StartTime.Ticks);
            }
        }

        void IRepositoryLockStorage.LockStorage()
        {
            mSyncLock.Acquire();
        }

        void IRepositoryLockStorage.UnlockStorage()
        {
            mSyncLock.Release();
        }

        void IRepositoryLockStorage.UnlockObjects(TransactionId trId)
        {
            string trFile = GetTransactionFile(trId, mFolder);

            if (!File.Exists(trFile))
                return;

            // Truncating first leaves an empty file if deletion does not happen, and an empty file
            // is read as no locks and removed by the next reader.
            TryTruncateFile(trFile);
            File.Delete(trFile);
        }

        /// <summary>
        /// Reads and deletes files other processes write, so it is meant to run while the storage
        /// lock is held, as LockManager does.
        /// </summary>
        RepLocks IRepositoryLockStorage.GetLockedObjects(TransactionId trId)
        {
            string trFileName = GetTransactionString(trId);

            RepLocks repLocks = new RepLocks();
            foreach (string existingTrFile in GetExistingFileLocks(mFolder))
            {
                MultiInstanceTransactionLocks trLocks =
                    TransactionLocksSerializer.Deserialize(existingTrFile);

                if (trLocks == null)
                {
                    mLog.InfoFormat(
                        "Going to delete the empty transaction file '{0}'.",
                        existingTrFile);
                    TryDeleteFile(existingTrFile);
                    continue;
                }

                if (IsAbandonedTransaction(trLocks.Pid, trLocks.StartTime))
                {
                    mLog.InfoFormat(
                        "The process pid:{0}, startTime:{1} doesn't exist. Going to delete the transaction file '{2}'.",
                        trLocks.Pid, DateTime.FromFileTime(trLocks.StartTime), existingTrFile);
                    TryTruncateFile(existingTrFile);
                    TryDeleteFile(existingTrFile);
                    continue;
                }

                // The caller's own file is found by name; if there is none, TrLocks stays null and
                // LockManager replaces it with an empty set.
                if (Path.GetFileName(existingTrFile) == trFileName)
                {
                    repLocks.TrLocks = trLocks.Locks;
                    continue;
                }

                repLocks.OtherLocks.Add(trLocks.Locks);
            }

            return repLocks;
        }

        /// <summary>
        /// A transaction is abandoned when no process has that pid, or the pid now belongs to a
        /// process started at another second; any exception from the process lookup also counts as
        /// abandoned.
        /// </summary>
        bool IsAbandonedTransaction(int pid, long startTime)
        {
            if (pid == mPid && startTime == mStartTime)
                return false;

            try
            {
                using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid))
                {
                    DateTime processStartTime = process.StartTime;
                    return GetTruncatedMilisecondsTicks(processStartTime.Ticks) != startTime;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Overwrites the transaction's file with its full lock set and this process's identity.
        /// </summary>
        void IRepositoryLockStorage.LockObjects(
            TransactionId trId, TransactionLocks transactionLocks)
        {
            string trFile = GetTransactionFile(trId, mFolder);

            TransactionLocksSerializer.Serialize(
                trFile, transactionLocks, mPid, mStartTime);
        }

        static string[] GetExistingFileLocks(string folder)
        {
            // Every file in the folder is taken as a transaction file.
            return Directory.GetFiles(folder);
        }

        static string GetTransactionFile(TransactionId trId, string folder)
        {
            return Path.Combine(folder, GetTransactionString(trId));
        }

        /// <summary>
        /// Implicit transactions are keyed by thread id prefixed with a guid generated once when
        /// the class is first used, so equal thread ids in two processes map to different files.
        /// </summary>
        static string GetTransactionString(TransactionId trId)
        {
            if (trId.IsImplictTransaction)
                return mInstanceImplictPrefix + "-" + trId.ImplicitTransactionId;
            return trId.ExplicitTransactionId.ToString();
        }

        static void TryTruncateFile(string trFile)
        {
            try
            {
                // Opening with Truncate empties the file, and FileShare.Delete allows a delete to
                // proceed while it is open.
                using (FileStream fs = new FileStream(trFile, FileMode.Truncate, FileAccess.Write, FileShare.Delete))
                {
                }
            }
            catch
            {
                // A file that is already gone counts as success, so only a file still present is
                // logged.
                if (!File.Exists(trFile))
                    return;
                mLog.DebugFormat(
                    "Cannot truncate the transaction file '{0}'", trFile);
            }
        }

        static void TryDeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch
            {
                if (!File.Exists(filePath))
                    return;
                mLog.DebugFormat("Error deleting transaction file '{0}'", filePath);
            }
        }

        static long GetTruncatedMilisecondsTicks(long ticks)
        {
            // Example: 12,345,678,901 ticks with 10,000,000 ticks per second gives 12,340,000,000.
            return ticks - ticks % TimeSpan.TicksPerSecond;
        }

        public class TransactionLocksSerializer
        {
            internal static MultiInstanceTransactionLocks Deserialize(string path)
            {
                // OpenOrCreate with no sharing means a missing path becomes a new empty file,
                // which is returned as null.
                FileStream fs = BuildStream(path);

                if (fs.Length == 0)
                {
                    fs.Close();
                    return null;
                }

                PlasticBinaryReader reader = new PlasticBinaryReader(fs);
                try
                {
                    MultiInstanceTransactionLocks multiInstanceTrLocks =
                        new MultiInstanceTransactionLocks();

                    // The read order mirrors Serialize: pid, start time, the exclusive list, then
                    // the shared list, each list written as a count followed by its strings.
                    DeserializeProcessInfo(reader, out multiInstanceTrLocks.Pid,
                        out multiInstanceTrLocks.StartTime);
                    DeserializeLocks(
                        reader, multiInstanceTrLocks.Locks.ExclusiveLocks);
                    DeserializeLocks(
                        reader, multiInstanceTrLocks.Locks.SharedLocks);
                    return multiInstanceTrLocks;
                }
                finally
                {
                    reader.Close();
                }
            }

            public static void Serialize(
                string path, TransactionLocks trLocks, int pid, long startTime)
            {
                FileStream fs = BuildStream(path);

                PlasticBinaryWriter writer = new PlasticBinaryWriter(fs);
                try
                {
                    SerializeProcessInfo(writer, pid, startTime);
                    SerializeLocks(writer, trLocks.ExclusiveLocks);
                    SerializeLocks(writer, trLocks.SharedLocks);
                    // Setting the length to the written position drops leftover bytes when the new
                    // content is shorter than the old file.
                    fs.SetLength(fs.Position);
                }
                finally
                {
                    writer.CloseFile();
                }
            }

            static void DeserializeProcessInfo(
                PlasticBinaryReader reader, out int pid, out long startTime)
            {
                pid = reader.ReadInt32();
                startTime = reader.ReadInt64();
            }

            static void SerializeProcessInfo(PlasticBinaryWriter writer, int pid, long startTime)
            {
                writer.WriteInt32(pid);
                writer.WriteInt64(startTime);
            }

            static void DeserializeLocks(
                PlasticBinaryReader reader, IList<string> locks)
            {
                int nLocks = reader.ReadInt32();
                for (int i = 0; i < nLocks; i++)
                {
                    locks.Add(reader.ReadString());
                }
            }

            static void SerializeLocks(
                PlasticBinaryWriter writer, List<string> datalocks)
            {
                writer.WriteInt32(datalocks.Count);
                foreach (string dataLock in datalocks)
                {
                    writer.WriteString(dataLock);
                }
            }

            static FileStream BuildStream(string path)
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
        }

        public class MultiInstanceTransactionLocks
        {
            public int Pid;
            public long StartTime;
            public TransactionLocks Locks = new TransactionLocks();
        }

        readonly ILock mSyncLock;
        readonly string mFolder;
        readonly int mPid;
        readonly long mStartTime;

        static string mInstanceImplictPrefix = Guid.NewGuid().ToString();

        static ILog mLog = LogManager.GetLogger("Transaction");
    }

    public class MultiInstanceRepositoryLockStorageBuilder : IRepositoryLockStorageBuilder
    {
        IRepositoryLockStorage IRepositoryLockStorageBuilder.Build(uint orgId, RepId repId)
        {
            return new MultiInstanceRepositoryLockStorage(
                ShareFolder.Get().GetTransactionFolder(orgId, repId),
                ShareFolder.Get().GetLockPathForRepObject(orgId, repId, "transaction"));
        }
    }
}
