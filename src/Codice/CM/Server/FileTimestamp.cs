/*
 * Stores one UTC DateTime as its tick count in a file that several processes can share. Read and
 * Write both open the file with read/write sharing, hold an instance lock and a FileMutex lock on
 * the stream, and release the file lock in a finally block before the stream is closed. An empty
 * file reads as DateTime.MinValue plus one second. An unreadable file reads as DateTime.MinValue,
 * so callers can tell the two cases apart. Read and write failures are logged rather than thrown.
 */
using System;
using System.IO;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server
{
    public class FileTimestamp
    {
        public FileTimestamp(string path)
        {
            mFilePath = path;
        }

        public DateTime Read()
        {
            // OpenOrCreate means that reading a missing file creates it empty, and it then reads
            // as the empty-file value.
            using (Stream stream = new FileStream(mFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                lock (mLock)
                {
                    FileMutex.Lock(stream);
                    try
                    {
                        return ReadDateTime(stream, mFilePath);
                    }
                    finally
                    {
                        FileMutex.UnLock(stream);
                    }
                }
            }
        }

        public void Write(DateTime utcNow)
        {
            lock (mLock)
            {
                using (Stream stream = new FileStream(mFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    FileMutex.Lock(stream);
                    try
                    {
                        WriteDateTime(stream, utcNow, mFilePath);
                    }
                    finally
                    {
                        FileMutex.UnLock(stream);
                    }
                }
            }
        }

        static DateTime ReadDateTime(Stream stream, string filePath)
        {
            // This value marks a file that was never written and differs from the
            // DateTime.MinValue returned on a read error.
            if (stream.Length == 0)
                return DateTime.MinValue.AddSeconds(1);

            PlasticBinaryReader lastWriteReader = new PlasticBinaryReader(stream);
            try
            {
                // The stored ticks are always read back as Utc, whatever Kind the written value
                // had.
                return new DateTime(lastWriteReader.ReadInt64(), DateTimeKind.Utc);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Unable to read timestamp of file '{0}': {1}", filePath, e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
                return DateTime.MinValue;
            }
            finally
            {
                lastWriteReader.Close(true);
            }
        }

        static void WriteDateTime(Stream stream, DateTime utcNow, string filePath)
        {
            // The stream stays open: its owner unlocks it before closing it.
            PlasticBinaryWriter lastWriteWriter = new PlasticBinaryWriter(
                stream, new System.Text.UTF8Encoding(false, true), true);
            try
            {
                // Only Ticks are stored, so the Kind of utcNow is lost; passing a local time would
                // be read back as if it were UTC.
                lastWriteWriter.WriteInt64(utcNow.Ticks);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Unable to update timestamp of file '{0}' to {1:s}: {2}", filePath, utcNow, e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
            }
            finally
            {
                lastWriteWriter.Close();
            }
        }

        readonly string mFilePath;
        /// <summary>
        /// This lock only serializes calls on the same instance; other instances and other
        /// processes are kept apart only by FileMutex.
        /// </summary>
        readonly object mLock = new object();

        static ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
