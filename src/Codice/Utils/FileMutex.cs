/*
 * Provides locks built on a one-byte range lock of a file, which different processes opening the
 * same file contend on, plus an in-process Monitor lock and a lock that combines both. FileMutex
 * opens the lock file with shared read/write access and retries FileStream.Lock every 15 ms until
 * it succeeds or the timeout runs out. MultiInstanceLock first takes its Monitor, then the file
 * lock. It counts nested acquires, so the outermost acquire takes the file lock and the matching
 * last release frees it. The Monitor-based kinds must be released on the acquiring thread, since
 * Monitor.Exit requires it.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.Utils
{
    public class FileMutex
    {
        readonly string mLockFilePath;
        /// <summary>
        /// Non-null while this instance holds the lock or is in the middle of an attempt; it is the
        /// only record of ownership.
        /// </summary>
        volatile FileStream mStream;

        const int WAIT_TIME = 15;

        public FileMutex(string file)
        {
            mLockFilePath = file;
        }

        public void WaitOne()
        {
            // A second wait on an instance that already holds the lock throws here, while
            // TryWaitOne would return false. An infinite wait never returns false, so its result
            // can be ignored.
            if (mStream != null)
                throw new Exception("The FileMutex is already acquired.");

            TryWaitOne(Timeout.Infinite);
        }

        public bool TryWaitOne(int timeoutMilliseconds)
        {
            if (mStream != null)
                return false;

            // A new stream is opened for each attempt and closed on failure, so the file handle
            // stays open only while the lock is held.
            mStream = BuildStream(mLockFilePath);

            if (TryLock(mStream, timeoutMilliseconds))
                return true;

            mStream.Close();
            mStream = null;
            return false;
        }

        /// <summary>
        /// Requires a held lock. The byte range is unlocked before the stream closes, and mStream
        /// is cleared so the instance can be acquired again.
        /// </summary>
        public void Release()
        {
            UnLock(mStream);

            mStream.Close();
            mStream = null;
        }

        public static void Lock(Stream stream)
        {
            TryLock((FileStream)stream, Timeout.Infinite);
        }

        public static void UnLock(Stream stream)
        {
            ((FileStream)stream).Unlock(0, 1);
        }

        /// <summary>
        /// Counts only sleep time, not the time spent inside Lock. With 100 ms it tries at 0, 15,
        /// and so on up to 90, which is seven attempts, and gives up after 105 ms of sleep. With 0
        /// it makes no attempt and returns false, and Timeout.Infinite loops until Lock succeeds.
        /// Lock throws IOException while the range is locked elsewhere.
        /// </summary>
        static bool TryLock(FileStream stream, int timeoutMilliseconds)
        {
            int millisecondsWaiting = 0;
            while (timeoutMilliseconds == Timeout.Infinite || millisecondsWaiting < timeoutMilliseconds)
            {
                try
                {
                    stream.Lock(0, 1);
                    return true;
                }
                catch (IOException)
                {
                    Thread.Sleep(WAIT_TIME);
                    millisecondsWaiting += WAIT_TIME;
                }
            }

            return false;
        }

        static FileStream BuildStream(string path)
        {
            try
            {
                // FileShare.ReadWrite lets every contender open the file at once; exclusion comes
                // from the byte lock, not from the open.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            catch (IOException e)
            {
                LogManager.GetLogger("FileMutex").Error("Error trying to create the lock stream: " + e.Message);
                string directoryName = Path.GetDirectoryName(path);
                // Only a missing folder is repaired: it is created and the open is retried once.
                // If the folder exists, the original error is rethrown.
                if (Directory.Exists(directoryName))
                    throw;

                Directory.CreateDirectory(directoryName);

                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
        }
    }

    /// <summary>
    /// Monitor-based and reentrant: the same thread may acquire repeatedly and must release as many
    /// times, on that thread.
    /// </summary>
    public class StandardMemoryLock : ILock
    {
        void ILock.Acquire()
        {
            TryAcquire(Timeout.Infinite);
        }

        bool ILock.TryAcquire(int millisecondsTimeout)
        {
            return TryAcquire(millisecondsTimeout);
        }

        void ILock.Release()
        {
            System.Threading.Monitor.Exit(mSyncLock);
        }

        bool TryAcquire(int millisecondsTimeout)
        {
            return System.Threading.Monitor.TryEnter(
                mSyncLock, millisecondsTimeout);
        }

        readonly object mSyncLock = new object();
    }

    public class MultiInstanceLock : ILock
    {
        readonly FileMutex mFileLock;
        readonly string mFilePath;
        /// <summary>
        /// Count of nested acquires; it changes only while mMemLock is held.
        /// </summary>
        volatile int mNumLocks;

        readonly object mMemLock = new object();

        public MultiInstanceLock(string fileLockPath)
        {
            mFilePath = fileLockPath;
            mFileLock = new FileMutex(fileLockPath);
        }

        /// <summary>
        /// Waits without limit and warns when the wait took 100 ms or more; for example, 250 ms
        /// logs a warning and 99 ms returns silently.
        /// </summary>
        void ILock.Acquire()
        {
            int acquiringStamp = Environment.TickCount;

            TryAcquire(Timeout.Infinite);

            int elapsedTimeMilliseconds = Environment.TickCount - acquiringStamp;

            if (elapsedTimeMilliseconds < 100)
                return;

            mLog.WarnFormat("Too slow acquiring the multi-instance lock '{0}': {1} ms.",
                mFilePath, elapsedTimeMilliseconds);
        }

        bool ILock.TryAcquire(int timeoutMilliseconds)
        {
            return TryAcquire(timeoutMilliseconds);
        }

        void ILock.Release()
        {
            try
            {
                // By decrementing this variable inside the try statement, we prevent other threads that
                // are trying to acquire the lock from using the mFileLock while we are still releasing it
                mNumLocks--;

                // If NumLocks is greater than 0, it means that other thread is still running the branch
                // within the inner lock. Because of the "lock" statement, if one thread enters into the
                // inner lock, it is the only one allowed to run within it and there could be no
                // concurrences. In the end, multiple threads running here are simply waiting for the
                // first thread to finish and decrement mNumLocks by one.
                if (mNumLocks > 0)
                    return;

                mFileLock.Release();
            }
            finally
            {
                // Each Release exits the Monitor once, matching the TryEnter of its acquire, even
                // when the file unlock throws.
                System.Threading.Monitor.Exit(mMemLock);
            }
        }

        bool TryAcquire(int timeoutMilliseconds)
        {
            int acquiringStamp = Environment.TickCount;

            if (!System.Threading.Monitor.TryEnter(mMemLock, timeoutMilliseconds))
                return false;

            try
            {
                // The Monitor stays held from acquire until release, so only the owning thread can
                // reach this point with a nonzero count. A nested acquire just counts and skips
                // the file.
                if (mNumLocks > 0)
                {
                    mNumLocks++;
                    return true;
                }

                // The file lock gets what is left of the timeout: with 500 ms and 120 ms spent on
                // the Monitor, 380 ms remain. Once the time is used up the timeout becomes 0,
                // which makes no file attempt.
                if (timeoutMilliseconds != Timeout.Infinite)
                {
                    int elapsedTimeMilliseconds = Environment.TickCount - acquiringStamp;

                    timeoutMilliseconds = elapsedTimeMilliseconds > timeoutMilliseconds
                        ? 0
                        : timeoutMilliseconds - elapsedTimeMilliseconds;
                }    

                if (mFileLock.TryWaitOne(timeoutMilliseconds))
                {
                    mNumLocks++;
                    return true;
                }

                // On timeout the Monitor is left, so a failed acquire holds nothing.
                System.Threading.Monitor.Exit(mMemLock);
                return false;
            }
            catch
            {
                // An exception from the file lock, such as the lock file failing to open, also
                // leaves the Monitor before it propagates.
                System.Threading.Monitor.Exit(mMemLock);
                throw;
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("lock");
    }
}
