/*
 * Wraps file-system calls: an overwriting move, a retry loop for actions failing with IOException
 * or UnauthorizedAccessException, and a read-only open that still lets others read, write or
 * delete the file.
 */
using System;
using System.IO;
using System.Threading;

namespace Codice.Utils
{
    public static class FileOperations
    {
        public static void AtomicReplace(string srcPath, string dstPath)
        {
            File.Move(srcPath, dstPath, true);
        }

        public static void RetryWhileFileIsInUse(Action fileOperation)
        {
            int waitMs = FIRST_RETRY_DELAY_MS;

            // Makes five guarded attempts, waiting 10, 20, 40, 80, then 160 ms after each failure;
            // the sixth call after the loop is unguarded, so its exception reaches the caller.
            for (int attempt = 1; attempt < MAX_ATTEMPTS; attempt++)
            {
                try
                {
                    fileOperation();
                    return;
                }
                catch (Exception ex)
                {
                    // Any other exception propagates at once, with no wait.
                    if (!IsFileInUseException(ex))
                        throw;

                    Thread.Sleep(waitMs);
                    waitMs *= 2;
                }
            }

            fileOperation();
        }

        public static StreamReader OpenTextWithoutBlockingWriters(string path)
        {
            return new StreamReader(new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete));
        }

        static bool IsFileInUseException(Exception e)
        {
            return e is IOException || e is UnauthorizedAccessException;
        }

        const int MAX_ATTEMPTS = 6;
        const int FIRST_RETRY_DELAY_MS = 10;
    }
}
