/*
 * Tracks which server instances on this machine are running, using one file per instance in a
 * shared run folder, named after the instance's port. The current instance keeps its file open
 * with byte 0 locked. Other processes probe a file by trying to lock that byte, and a lock failure
 * means the owner is alive. Stale files whose byte can be locked are deleted during the scans done
 * by GetOtherAvailableServerInstanceUrls and GetRunningInstances. A private lock serializes
 * registration, release and scanning within this process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.Utils;

namespace Codice.CM.Server
{
    public class MultiInstanceRunningInstances
    {
        public string InstancesFolder => mInstancesFolder;

        /// <summary>
        /// Takes the run folder from the share folder and creates it if missing before returning.
        /// </summary>
        public static MultiInstanceRunningInstances Build()
        {
            MultiInstanceRunningInstances result = new MultiInstanceRunningInstances(ShareFolder.Get().GetRunFolder());
            EnsureDirectoryExists.Create(result.mInstancesFolder);
            return result;
        }

        public MultiInstanceRunningInstances(string folder)
        {
            mInstancesFolder = folder;
        }

        /// <summary>
        /// Re-registering first releases and deletes the previous instance file. A negative port
        /// leaves the instance unregistered after that. Port 8087, for example, opens or creates
        /// the file "8087" in the run folder and locks its byte 0.
        /// </summary>
        public void RegisterCurrentInstance(int port)
        {
            lock (mSyncLock)
            {
                if (mCurrentInstanceStream != null)
                    UnregisterCurrentInstance();

                if (port < 0)
                    return;

                mCurrentInstanceFilePath = Path.Combine(mInstancesFolder, port.ToString());
                // The share flags let other processes open and delete the file, which the probe in
                // IsInstanceRunning relies on.
                mCurrentInstanceStream = BuildInstanceStream(mCurrentInstanceFilePath);
                mCurrentInstanceStream.Lock(0, 1);
            }
        }

        public void UnregisterCurrentInstance()
        {
            lock (mSyncLock)
            {
                if (mCurrentInstanceStream != null)
                {
                    ReleaseStream(mCurrentInstanceStream);
                    mCurrentInstanceStream = null;
                }

                // Runs even when no stream was open; a null or missing path makes the delete a
                // no-op.
                DeleteInstanceFile(mCurrentInstanceFilePath);
            }
        }

        public List<string> GetOtherAvailableServerInstanceUrls()
        {
            // Listing happens outside the lock, so a file can vanish before it is probed; the
            // probe and the delete both tolerate that.
            string[] allFiles = System.IO.Directory.GetFiles(mInstancesFolder);
            List<string> instanceUrls = new List<string>();

            lock (mSyncLock)
            {
                foreach (string instanceFilePath in allFiles)
                {
                    if (IsSamePath(instanceFilePath, mCurrentInstanceFilePath))
                        continue;

                    // A file that is not locked, or whose name does not parse as a port, falls
                    // through to deletion.
                    if (TryGetRunningInstanceUrl(instanceFilePath, out string instanceUrl))
                    {
                        instanceUrls.Add(instanceUrl);
                        continue;
                    }

                    DeleteInstanceFile(instanceFilePath);
                }
            }

            return instanceUrls;
        }

        public int GetRunningInstances()
        {
            string[] allFiles = System.IO.Directory.GetFiles(mInstancesFolder);
            // For example, two other live instance files give 3. This holds even if this process
            // never registered a file.
            int count = 1;  // Make sure it counts the current instance
            lock (mSyncLock)
            {
                foreach (string instanceFilePath in allFiles)
                {
                    if (IsSamePath(instanceFilePath, mCurrentInstanceFilePath))
                        continue;

                    if (IsInstanceRunning(instanceFilePath))
                        count++;
                    else
                        DeleteInstanceFile(instanceFilePath);
                }
            }
            return count;
        }

        public void ReleaseStreamForTesting()
        {
            lock (mSyncLock)
            {
                if (mCurrentInstanceStream == null)
                    return;

                ReleaseStream(mCurrentInstanceStream);
                mCurrentInstanceStream = null;
            }
        }

        /// <summary>
        /// Any exception, including a file name that is not an integer, results in false.
        /// </summary>
        static bool TryGetRunningInstanceUrl(
            string instanceFilePath, out string instanceUrl)
        {
            instanceUrl = null;

            try
            {
                if (!IsInstanceRunning(instanceFilePath))
                    return false;

                instanceUrl = "localhost:" + ReadPort(instanceFilePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        static FileStream BuildInstanceStream(string intanceFilePath)
        {
            return new FileStream(
                intanceFilePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>
        /// Unlock is tried first, and the finally closes the stream even if Unlock throws.
        /// </summary>
        static void ReleaseStream(FileStream stream)
        {
            try
            {
                stream.Unlock(0, 1);
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Exceptions are swallowed only when the file has disappeared meanwhile; if it still
        /// exists the exception is rethrown to the caller.
        /// </summary>
        static void DeleteInstanceFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                File.Delete(path);
            }
            catch
            {
                // Ignore if failed due to another process using it concurrently.
                if (!File.Exists(path))
                    return;

                throw;
            }
        }

        /// <summary>
        /// Opens the file and tries to lock byte 0. IOException means another holder has it, so the
        /// instance is running. Success means nobody holds it, so the lock is released at once and
        /// the instance is reported as not running.
        /// </summary>
        static bool IsInstanceRunning(string intanceFilePath)
        {
            try
            {
                using (FileStream stream = new FileStream(
                    intanceFilePath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    try
                    {
                        stream.Lock(0, 1);
                    }
                    catch (IOException)
                    {
                        return true;
                    }

                    stream.Unlock(0, 1);
                    return false;
                }
            }
            // On Windows: if the server is shutting down, it can happen
            // that the file is deleted between File.Exists & new FileStream()
            catch
            {
                // If the file cannot be opened at all, the answer falls back to existence: an
                // existing but unopenable file counts as running, a vanished one does not.
                return File.Exists(intanceFilePath);
            }
        }

        static int ReadPort(string instanceFilePath)
        {
            string instanceFileName = Path.GetFileName(instanceFilePath);
            return int.Parse(instanceFileName);
        }

        /// <summary>
        /// Returns false while no instance is registered. The comparison ignores case on Windows
        /// only.
        /// </summary>
        static bool IsSamePath(string instanceFilePath, string currentInstanceFilePath)
        {
            if (currentInstanceFilePath == null)
                return false;

            return currentInstanceFilePath.Equals(instanceFilePath,
                PlatformIdentifier.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal);
        }

        /// <summary>
        /// Volatile because these fields are read and replaced by different threads, always under
        /// mSyncLock when written.
        /// </summary>
        volatile string mCurrentInstanceFilePath;
        volatile FileStream mCurrentInstanceStream;
        readonly object mSyncLock = new object();
        readonly string mInstancesFolder;
    }
}
