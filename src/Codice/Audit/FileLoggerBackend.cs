/*
 * Keeps one open handle on an audit log file, guarded by a single lock, and writes already signed
 * entries to it as UTF-8 lines ending in CRLF. Opening the file also recovers the hash of its last
 * line from a trailing window of at most 1023 bytes, so the caller can chain the next entry onto
 * what is already on disk. OpenLog must run before SaveEntry, and CloseLog allows a later reopen.
 */
using System;
using System.IO;
using System.Text;

namespace Codice.Audit
{
    public class FileLoggerBackend
    {
        private FileStream mWriter = null;

        public string OpenLog(string logFile)
        {
            lock(mWriterLock)
            {
                // A second OpenLog while the file is already open returns null instead of the last
                // hash, and leaves the existing handle in place.
                if (mWriter != null)
                    return null;

                // FileShare.Read lets other readers, such as the validator, open the file while
                // this handle is held.
                mWriter = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                return GetLastHash();
            }
        }

        public void CloseLog()
        {
            lock(mWriterLock)
            {
                if (mWriter == null)
                    return;

                mWriter.Close();
                mWriter = null;
            }
        }

        public void SaveEntry(LogEntry entry)
        {
            lock(mWriterLock)
            {
                byte[] data = Encoding.UTF8.GetBytes(entry.HashedEntry + "\r\n");
                mWriter.Write(data, 0, data.Length);
            }
        }

        private string GetLastHash()
        {
            string lastLine = GetLastLine(mWriter);
            SimpleLogEntry entry = SimpleLogEntry.Parse(lastLine);

            if (entry == null)
                return "";

            return entry.Hash;
        }

        private static string GetLastLine(FileStream writer)
        {
            long size = writer.Length;

            if (size == 0)
                return "";

            // For example, a 5000-byte file is read from offset 3977 to its end, and a 200-byte
            // file is read whole.
            if (size > 1023)
                size = 1023;

            writer.Seek(-size, SeekOrigin.End);

            byte[] buffer = new byte[size];

            int read = writer.Read(buffer, 0, buffer.Length);
            // Puts the position back at the end so SaveEntry appends after the existing lines.
            writer.Seek(0, SeekOrigin.End);
            string text = Encoding.UTF8.GetString(buffer, 0, read);

            // Trailing line breaks are stripped first, so the search finds the break before the
            // last entry, not the one after it.
            text = text.TrimEnd(new char[] { '\r', '\n' });
            int lastEnter = text.LastIndexOfAny(new char[] { '\r', '\n' });

            if (lastEnter == -1)
                return text;

            return text.Substring(lastEnter + 1);
        }

        private object mWriterLock = new object();
    }
}
