/*
 * Guards a repository storage folder against concurrent sync operations, both within this process
 * and across processes. Get hands out one StorageLock per storage folder path, cached in a static
 * dictionary. Each StorageLock holds a MultiProcessLock, which takes a Monitor for threads here
 * and then opens storage.lock with no sharing, an open that fails while another process holds it.
 * The holder may leave a message in storage.lock.msg, which a caller that fails to lock throws as
 * its exception text. Lock and Release must be paired on the same thread, since the Monitor stays
 * held between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class StorageLock
    {
        public class MultiProcessLock
        {
            public MultiProcessLock(string file)
            {
                mLockFilePath = file;
            }

            /// <summary>
            /// Returns false without waiting when another thread holds the monitor. Monitor is
            /// reentrant, so the thread already holding the lock gets in again; a set mStream
            /// reveals that second acquisition, and the extra entry is undone before the exception.
            /// </summary>
            public bool Lock()
            {
                if (!Monitor.TryEnter(mLock))
                    return false;

                if (mStream != null)
                {
                    Monitor.Exit(mLock);
                    throw new Exception("The FileMutex is already acquired.");
                }

                try
                {
                    // FileShare.None makes this open fail while another process has the file open,
                    // which gives the cross-process exclusion. The failure is logged, the monitor
                    // released and false returned.
                    mStream = new FileStream(
                        mLockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

                    return true;
                }
                catch (Exception e)
                {
                    mLog.WarnFormat(
                        "Failed to get the file lock for file {0}. Error: {1}",
                        mLockFilePath, e.Message);

                    if (mStream != null)
                        ReleaseStream();

                    Monitor.Exit(mLock);
                    return false;
                }
            }

            /// <summary>
            /// Leaves the monitor even when closing the file throws; Monitor.Exit throws if the
            /// calling thread does not hold it.
            /// </summary>
            public void Release()
            {
                try
                {
                    ReleaseStream();
                }
                finally
                {
                    Monitor.Exit(mLock);
                }
            }

            void ReleaseStream()
            {
                mStream.Close();

                mStream = null;
            }

            volatile FileStream mStream = null;
            readonly string mLockFilePath;
            object mLock = new object();
        }

        /// <summary>
        /// Returns the cached StorageLock for the repository's folder, creating it on first request
        /// under a static lock so two threads cannot add the same folder.
        /// </summary>
        public static StorageLock Get(string type, string organization, Guid repGuid)
        {
            string repStorageFolder = SyncStorageFolder.GetRepositoryStorageFolder(
                type, organization, repGuid);

            lock (mLock)
            {
                if (!mLocks.TryGetValue(repStorageFolder, out StorageLock storageLock))
                {
                    storageLock = new StorageLock(repStorageFolder);
                    mLocks.Add(repStorageFolder, storageLock);
                }

                return storageLock;
            }
        }

        /// <summary>
        /// Takes the lock and records lockMessage for others unless it is null or empty. When the
        /// lock is held elsewhere, it throws with the holder's message, a default text when no
        /// message file exists, or an empty message when reading fails.
        /// </summary>
        public void Lock(string lockMessage)
        {
            string lockMsgFile = GetLockMessageFilePath(mRepStorageFolder);

            if (mMultiProcessLock.Lock())
            {
                if (string.IsNullOrEmpty(lockMessage))
                    return;

                File.WriteAllText(lockMsgFile, lockMessage);
                return;
            }

            string msg = TryReadCurrentLockMessage(mRepStorageFolder, lockMsgFile);

            throw new Exception(msg);
        }

        public void Release()
        {
            // The message file is deleted while the lock is still held, so it cannot remove a
            // message written by the next holder.
            TryDeleteLockMessage(mRepStorageFolder);

            mMultiProcessLock.Release();
        }

        StorageLock(string repStorageFolder)
        {
            mRepStorageFolder = repStorageFolder;
            string lockFile = Path.Combine(mRepStorageFolder, STORAGE_LOCK_FILE);

            mMultiProcessLock = new MultiProcessLock(lockFile);
        }

        static void TryDeleteLockMessage(string folder)
        {
            string lockMsgFile = GetLockMessageFilePath(folder);

            try
            {
                if (!File.Exists(lockMsgFile))
                    return;

                File.Delete(lockMsgFile);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Failed to remove the lock info file {0}. Error: {1}", lockMsgFile, e.Message);
            }
        }

        /// <summary>
        /// Read errors are logged and turned into an empty string instead of propagating.
        /// </summary>
        static string TryReadCurrentLockMessage(string folder, string lockMsgFile)
        {
            try
            {
                if (!File.Exists(lockMsgFile))
                    return string.Format(
                        "The storage folder '{0}' is locked by another GitSync or GitServer operation and cannot be accessed right now ",
                        folder);

                using (StreamReader reader = StreamBuilder.BuildStreamReader(lockMsgFile))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Failed to get the lock info from file {0}. Error: {1}", lockMsgFile, e.Message);
                return string.Empty;
            }
        }

        static string GetLockMessageFilePath(string folder)
        {
            return Path.Combine(folder, STORAGE_LOCK_MSG_FILE);
        }

        const string STORAGE_LOCK_FILE = "storage.lock";
        const string STORAGE_LOCK_MSG_FILE = "storage.lock.msg";

        static object mLock = new object();
        static Dictionary<string, StorageLock> mLocks = new Dictionary<string, StorageLock>();
        readonly MultiProcessLock mMultiProcessLock;
        readonly string mRepStorageFolder;
        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
