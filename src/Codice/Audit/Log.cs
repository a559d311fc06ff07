/*
 * Produces a tamper-evident audit trail. Each entry's hash covers the previous entry's hash plus
 * the entry text, and it is stored as the first space-separated field of its line. Write builds a
 * LogEntry on the caller's thread and enqueues it. One background worker then dequeues it, rotates
 * the file by size when needed, signs it with the last hash and saves it through
 * FileLoggerBackend. Initialize must run before Write has any effect, and Stop drains the queue
 * before ending the worker. ValidateLogFile replays the chain from an empty hash and throws at the
 * first line whose hash does not match.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Codice.CM.Server;
using Codice.CM.Data;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Audit
{
    /// <summary>
    /// Splits a stored log line into its leading hash and the rest of the line, which is the
    /// content that was hashed together with the previous hash.
    /// </summary>
    public class SimpleLogEntry
    {
        public string Hash;
        public string Content;

        public static SimpleLogEntry Parse(string entryString)
        {
            SimpleLogEntry entry = new SimpleLogEntry();

            // The limit of 2 keeps the spaces inside the content. A line with no space yields one
            // part, and Parse then returns null.
            string[] parts = entryString.Split(new char[] { ' ' }, 2);

            if (parts.Length != 2)
                return null;

            entry.Hash = parts[0];
            entry.Content = parts[1];

            return entry;
        }

        /// <summary>
        /// Recomputes this line's hash from the previous line's stored hash and this line's
        /// content. It then advances previousHash to this line's stored hash, so the next call
        /// chains on from the stored value even when this line did not match.
        /// </summary>
        public static bool IsValid(ref string previousHash, string entryString)
        {
            SimpleLogEntry entry = Parse(entryString);

            // Rebuilds the same "hash content" shape that GetEntryString produces with the
            // previous hash in front, so a line written by Sign hashes back to its stored hash.
            string newHash = string.Format("{0} {1}", previousHash, entry.Content);
            newHash = LogEntry.GetHashForString(newHash);

            previousHash = entry.Hash;
            return (newHash == entry.Hash);
        }
    }

    /// <summary>
    /// Holds one audit record. Sign fixes its hash and its final line text once, so fields changed
    /// afterwards no longer match the stored hash.
    /// </summary>
    public class LogEntry
    {
        public LogEntry(int level, string repository, string text, SEID seid, string machine)
        {
            Level = level;
            Repository = repository;
            // Escaping CR and LF keeps each entry on a single line, which both the validator and
            // the last-line lookup rely on; tabs become spaces.
            Text = text.Replace("\r", "\\r").Replace("\n", "\\n").Replace('\t', ' ');
            User = GetNameFromSeid(seid);
            Machine = machine;
            // Local time, later formatted with the en-US culture so the text, and therefore the
            // hash, does not depend on the server's culture.
            TimeStamp = DateTime.Now;

            if (mFormatter == null)
                mFormatter = new System.Globalization.CultureInfo("en-US");
        }

        private string GetEntryString(string hash)
        {
            return string.Format(
                "{0} {1} ({2}) {3} [{4}]: {5}",
                hash                          ?? "",
                User                          ?? "",
                Machine                       ?? "",
                TimeStamp.ToString(mFormatter),
                Repository                    ?? "",
                Text                          ?? "");
        }

        private static string GetNameFromSeid(SEID seid)
        {
            return seid.Data;
        }

        /// <summary>
        /// Hashes the entry rendered with the previous hash as its first field, then renders it
        /// again with the new hash in that field. That second string is the one written to disk.
        /// </summary>
        public void Sign(string previousHash)
        {
            PreviousHash = previousHash;
            Hash = GetHashForString(GetEntryString(PreviousHash));
            HashedEntry = GetEntryString(Hash);
        }

        /// <summary>
        /// Returns the Base64 text of the digest of the UTF-8 bytes. HashAlgorithm instances keep
        /// internal state, so ComputeHash is serialized by mHasherLock.
        /// </summary>
        public static string GetHashForString(string target)
        {
            if (mHasher == null)
                mHasher = GetHashAlgorithm();

            byte[] source = Encoding.UTF8.GetBytes(target);

            byte[] hash;
            lock (mHasherLock)
            {
                hash = mHasher.ComputeHash(source);
            }
            return System.Convert.ToBase64String(hash);
        }

        private static System.Security.Cryptography.HashAlgorithm GetHashAlgorithm()
        {
            // Server configuration picks the algorithm: SHA-1 when FIPS compliance is set, SHA-256
            // otherwise. A log therefore validates only under the setting it was written with.
            if (ServerConf.Get().IsFIPSCompliant())
                return new System.Security.Cryptography.SHA1CryptoServiceProvider();
            return new System.Security.Cryptography.SHA256Managed();
        }

        private static System.Globalization.CultureInfo mFormatter = null;
        private static System.Security.Cryptography.HashAlgorithm mHasher = null;
        private static readonly object mHasherLock = new object();

        public int Level;

        // The repository name if any
        private string Repository;
        private string User;
        public string Machine;
        public string Text;
        public DateTime TimeStamp;

        public string PreviousHash = null;
        public string Hash = null;
        public string HashedEntry = null;

    }

    public class Log
    {
        /// <summary>
        /// mFinished starts true, so this only acts while the logger is stopped; a call made while
        /// it is running is ignored. If opening the file fails, the error is logged, mFinished
        /// stays true and Write remains a no-op.
        /// </summary>
        public static void Initialize(string logFile, long logMaxSize, int maxLogFiles)
        {
            if (!mFinished)
                return;

            try
            {
                mLogBackend = new FileLoggerBackend();
                // Seeds the chain with the hash of the file's last line, so new entries continue
                // it across restarts.
                mLastHash = mLogBackend.OpenLog(logFile);

                mLogFile = logFile;
                mMaxLogSize = logMaxSize;
                mMaxLogFiles = maxLogFiles;

                mLogEntries = new ConcurrentQueue<LogEntry>();
                mSignal = new ManualResetEvent(false);
                mFinished = false;
                mWorkerThread = new Thread(ProcessQueueWorker);
                mWorkerThread.Name = "Audit logger";
                mWorkerThread.IsBackground = true;
                mWorkerThread.Start();
            }
            catch(Exception e)
            {
                mLog.Error("Failed to initialize audit log: " + e.Message);
            }
        }

        /// <summary>
        /// Sets mFinished before waking the worker, so once woken it drains the remaining entries
        /// and leaves its loop. Join then blocks until the worker has ended.
        /// </summary>
        public static void Stop()
        {
            mFinished = true;
            if (mSignal != null)
            {
                mSignal.Set();
                mSignal.Close();
                mSignal = null;
            }
            if (mWorkerThread != null)
            {
                mWorkerThread.Join();
                mWorkerThread = null;
            }
        }

        public static void Write(int level, uint orgId, RepId repId, SEID user, string clientMachine, string msg, params object[] args)
        {
            // Entries above the configured audit level are dropped before any formatting or
            // repository lookup.
            if (mFinished || level > ServerConf.Get().GetAuditLogLevel())
                return; // No worker, module not initialized properly

            // string.Format runs here on the caller's thread, so a format error in msg surfaces to
            // the caller, not to the worker.
            LogEntry entry = new LogEntry(
                level,
                GetRepositoryName(orgId, repId),
                string.Format(msg, args),
                user,
                clientMachine);
            mLogEntries.Enqueue(entry);
            mSignal.Set();
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so a log that the backend still holds can be checked. An
        /// empty file passes.
        /// </summary>
        public static void ValidateLogFile(string logFile)
        {
            string fileName = logFile;
            int line = 1;

            string previousHash = "";
            using(StreamReader reader = new StreamReader(new
                FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
                System.Text.Encoding.UTF8))
            {
                string logLine;
                while((logLine = reader.ReadLine()) != null)
                {
                    if (!SimpleLogEntry.IsValid(ref previousHash, logLine))
                        throw new Exception(string.Format("Logfile '{0}' fails tamper check on line {1}",
                            fileName, line));

                    line++;
                }
            }
        }

        /// <summary>
        /// Returns null when the repository is not found and an empty string when the lookup
        /// throws. Both render as an empty repository field, because GetEntryString maps null to
        /// "".
        /// </summary>
        private static string GetRepositoryName(uint orgId, RepId repId)
        {
            try
            {
                RepositoryInfo repository = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);
                if (repository == null)
                {
                    mLog.WarnFormat("Problem found retrieving repo {0}. Not found!", repId);
                    return null;
                }
                return repository.Name;
            }
            catch(Exception e)
            {
                mLog.WarnFormat("Problem found while retrieving the repository name for {0}: {1}",
                    repId, e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);

                return string.Empty;
            }
        }

        /// <summary>
        /// Each pass drains the queue, closes the file so it is not held between bursts, and then
        /// waits for the next Write. Once Stop has cleared mSignal, it loops only until the queue
        /// is empty.
        /// </summary>
        private static void ProcessQueueWorker()
        {
            LoggerSetup.InitLogForAuditThread();

            while(!mFinished || !mLogEntries.IsEmpty)
            {
                try
                {
                    while (mLogEntries.TryDequeue(out LogEntry entry))
                    {
                        ProcessEntry(entry);
                    }

                    if (mSignal != null)
                    {
                        mLogBackend.CloseLog();
                        // Reset comes before the emptiness check, so an entry enqueued after the
                        // drain is caught either by IsEmpty or by the Set that Write does
                        // afterwards.
                        mSignal.Reset();
                        if (mLogEntries.IsEmpty && !mFinished)
                            mSignal.WaitOne();
                    }
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception e)
                {
                    // Any other error is logged at debug level, and the loop goes on with the
                    // remaining entries.
                    mLog.Debug(e.Message);
                }
            }

            mLogBackend.CloseLog();
            mLog.Info("AuditLogger finished");
        }

        /// <summary>
        /// Rotation is checked before signing, so after a rotation the entry is chained to the hash
        /// OpenLog read from the new file, not to the archived one.
        /// </summary>
        private static void ProcessEntry(LogEntry entry)
        {
            if (mMaxLogSize > 0)
                CheckLogFileSize();

            entry.Sign(mLastHash);
            WriteEntry(entry);
            // WriteEntry may overwrite mLastHash with OpenLog's result, so the entry's own hash is
            // set here as the link for the next entry.
            mLastHash = entry.Hash;
        }

        private static void WriteEntry(LogEntry entry)
        {
            // Reopens the file if the worker closed it. When the file is already open, OpenLog
            // returns null, which ProcessEntry overwrites right after.
            mLastHash = mLogBackend.OpenLog(mLogFile);
            mLogBackend.SaveEntry(entry);
        }

        /// <summary>
        /// Rotates once the current file has reached mMaxLogSize bytes. For example, with a 10 MB
        /// limit, a file of exactly 10 MB is rotated before the next entry is written.
        /// </summary>
        private static void CheckLogFileSize()
        {
            if (!File.Exists(mLogFile))
                return;

            FileInfo fi = new FileInfo(mLogFile);

            if (fi.Length < mMaxLogSize)
                return;

            RotateLogFile(mLogFile, mMaxLogFiles);
        }

        /// <summary>
        /// Closes the handle so the file can be moved, then renames it to the base name, an
        /// underscore, a yyyyMMdd_HHmmss_fff timestamp and the original extension. Reopening in
        /// finally keeps the backend usable even when the move or cleanup fails.
        /// </summary>
        private static void RotateLogFile(string logFile, int maxLogFiles)
        {
            try
            {
                mLogBackend.CloseLog();

                string directory = Path.GetDirectoryName(logFile);
                string baseFilename = Path.GetFileNameWithoutExtension(logFile);
                string extension = Path.GetExtension(logFile);
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                string archivedFilename = Path.Combine(directory,
                    baseFilename + "_" + timestamp + extension);

                File.Move(logFile, archivedFilename);

                if (maxLogFiles > 0)
                    CleanupOldLogFiles(directory, baseFilename, extension, maxLogFiles);

                mLog.InfoFormat("Log rotated: {0} -> {1}", logFile, archivedFilename);
            }
            catch (Exception e)
            {
                mLog.Error("Failed to rotate log file: " + e.Message);
            }
            finally
            {
                mLastHash = mLogBackend.OpenLog(logFile);
            }
        }

        /// <summary>
        /// Archive names sort newest first because the timestamp format orders the same way as
        /// time. Files past the first maxLogFiles are deleted, and each failed delete is only
        /// logged. For example, with maxLogFiles 3 and five archives, the two oldest go.
        /// </summary>
        private static void CleanupOldLogFiles(string directory, string baseFilename,
            string extension, int maxLogFiles)
        {
            try
            {
                string filePattern = baseFilename + "_*" + extension;

                var oldLogFiles = new DirectoryInfo(directory)
                    .GetFiles(filePattern)
                    .OrderByDescending(f => f.Name);

                var filesToDelete = oldLogFiles.Skip(maxLogFiles);

                foreach (var file in filesToDelete)
                {
                    try
                    {
                        file.Delete();
                        mLog.InfoFormat("Deleted old audit log file: {0}", file.FullName);
                    }
                    catch (Exception e)
                    {
                        mLog.WarnFormat("Failed to delete audit log file {0}: {1}",
                            file.FullName, e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Error during log file cleanup: {0}", e.Message);
            }
        }

        private static string mLogFile;
        private static long mMaxLogSize;
        private static int mMaxLogFiles;

        private static ConcurrentQueue<LogEntry> mLogEntries = null;
        private static Thread mWorkerThread = null;
        private static ManualResetEvent mSignal = null;
        /// <summary>
        /// The hash the next entry is chained to. After Initialize, only the worker's methods
        /// update it.
        /// </summary>
        private static string mLastHash = "";

        private static FileLoggerBackend mLogBackend = null;

        private static ILog mLog = LogManager.GetLogger("Audit");

        /// <summary>
        /// Volatile so the worker's loop sees Stop's write without a lock. True means not running.
        /// </summary>
        private static volatile bool mFinished = true;
    }
}
