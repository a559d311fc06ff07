/*
 * Writes the downloaded data of one revision to its output file, converting line endings for text
 * files when a filter calls for it. Build picks an EolDataConverter from the revision type, its
 * size and the extension filter, and Open creates or truncates the file and keeps a write stream
 * on it. Append adds sequential chunks through the converter, while WritePartialOnOffset writes
 * raw bytes at given offsets, and each write uses its own short-lived stream. Close or
 * CloseBigFile ends the download and records the local hash and size, after which ReleaseLock
 * closes the held stream. Only Open, Close, CloseBigFile and ReleaseLock take mSyncLock.
 */
using System;
using System.Threading;

using IOFileMode = System.IO.FileMode;
using IOFile = System.IO.File;
using IOFileAccess = System.IO.FileAccess;
using IOFileShare = System.IO.FileShare;
using IOFileStream = System.IO.FileStream;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands.Download
{
    public class ObjectDataWriter
    {
        readonly DownloadFileInfo mFileInfo;

        readonly EolDataConverter mEolDataConverter;

        /// <summary>
        /// Held from Open until ReleaseLock. It and every other stream here are opened with
        /// FileShare.ReadWrite, so the per-write streams can open the same file meanwhile.
        /// </summary>
        IOFileStream mLockStream;
        readonly object mSyncLock = new object();

        /// <summary>
        /// Set between Open and Close or CloseBigFile. ReleaseLock refuses while it is set, so the
        /// held stream cannot be closed before the download is closed.
        /// </summary>
        bool mbIsOpen = false;

        private static readonly ILog mLog = LogManager.GetLogger("FileDownloader");

        private ObjectDataWriter(DownloadFileInfo info, EolDataConverter eolDataConverter)
        {
            mFileInfo = info;
            mEolDataConverter = eolDataConverter;
        }

        public static ObjectDataWriter Build(
            DownloadFileInfo info,
            EolConversionFilter eolFilter)
        {
            return new ObjectDataWriter(info,
                GetEolDataConverter(
                    info.outputfile,
                    info.Size,
                    info.DataType,
                    info.HashInfo.HashAlgorithm,
                    eolFilter));
        }

        public bool Open()
        {
            lock (mSyncLock)
            {
                // Open fails until both Close and ReleaseLock have run, because either the flag or
                // the stream still being set returns false.
                if (mbIsOpen || mLockStream != null)
                {
                    return false;
                }

                // An existing file has its read-only attribute cleared first, because opening a
                // read-only file for writing would throw.
                if (mFileInfo.bFileExist)
                {
                    BaseServices.SetNonReadOnlyAttributes(mFileInfo.outputfile);
                }

                mLockStream = OpenFileStream(mFileInfo.outputfile,
                    mFileInfo.bFileExist ? IOFileMode.Truncate : IOFileMode.Create);
                mbIsOpen = true;

                return true;
            }
        }

        public bool ReleaseLock()
        {
            lock (mSyncLock)
            {
                if (mLockStream == null || mbIsOpen)
                {
                    return false;
                }

                int startTime = Environment.TickCount;
                mLockStream.Close();
                mLockStream = null;
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerWrite, startTime);
                return true;
            }
        }

        public bool Close()
        {
            lock (mSyncLock)
            {
                if (!mbIsOpen)
                {
                    return false;
                }

                mbIsOpen = false;
                // Close runs no conversion of its own. The recorded size comes from the converter
                // or, without one, from the length reported by the held stream.
                FillLocalInfo(
                    mFileInfo,
                    mEolDataConverter,
                    mLockStream.Length);

                return true;
            }
        }

        public bool CloseBigFile(bool bLeaveAsMissing)
        {
            lock (mSyncLock)
            {
                if (!mbIsOpen)
                {
                    return false;
                }

                mbIsOpen = false;

                long nDownloadedSize = mLockStream.Length;

                // Leaving the file as missing truncates the received data when bWriteEmptyData
                // allows it. The downloaded size is taken as 0 either way, which also skips the
                // conversion below.
                if (bLeaveAsMissing && nDownloadedSize > 0)
                {
                    WriteEmptyFile(mFileInfo.outputfile, mFileInfo.bWriteEmptyData);
                    nDownloadedSize = 0;
                }

                // The whole file is run through the converter once, after all data is on disk,
                // which is where bytes written unconverted by WritePartialOnOffset get converted.
                // This is skipped for an incorrect download, when there is no converter, or when
                // there is no data.
                if (mFileInfo.IsCorrect && mEolDataConverter != null && nDownloadedSize > 0)
                {
                    DoFullFileEolConversion(
                        mFileInfo.outputfile,
                        mEolDataConverter);
                }

                FillLocalInfo(mFileInfo, mEolDataConverter, nDownloadedSize);

                return true;
            }
        }

        public bool Append(
            byte[] data,
            int dataLen,
            bool bLast)
        {
            // Nothing is written once the file info is marked incorrect.
            if (!mFileInfo.IsCorrect)
            {
                return false;
            }

            // A null or empty chunk truncates the file to zero length when bWriteEmptyData is set.
            // Otherwise nothing is written and false is returned.
            if (data == null || data.Length == 0)
            {
                return WriteEmptyFile(mFileInfo.outputfile, mFileInfo.bWriteEmptyData);
            }

            int nStartTime = StatTimer.GetTime();

            // Each chunk is appended through a fresh stream, so chunks must arrive in file order.
            // With bLast set, the converter also writes out whatever it still holds.
            using (IOFileStream streamWriter = OpenFileStream(
                mFileInfo.outputfile,
                IOFileMode.Append))
            {
                DoWriteToStream(
                    streamWriter,
                    data,
                    dataLen,
                    mEolDataConverter,
                    bLast);
            }

            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerWrite, nStartTime);
            return true;
        }

        public bool WritePartialOnOffset(long offset, byte[] data, int dataLen)
        {
            if (!mFileInfo.IsCorrect)
            {
                return false;
            }

            if (data == null || data.Length == 0)
            {
                return WriteEmptyFile(mFileInfo.outputfile, mFileInfo.bWriteEmptyData);
            }

            int nStartTime = StatTimer.GetTime();

            using (IOFileStream streamWriter = OpenFileStream(
                mFileInfo.outputfile,
                IOFileMode.Open))
            {
                // Bytes go to the given offset with no conversion. IOFileMode.Open requires the
                // file to exist already, as it does after Open.
                streamWriter.Seek(offset, System.IO.SeekOrigin.Begin);
                streamWriter.Write(data, 0, dataLen);
            }

            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerWrite, nStartTime);
            return true;
        }

        static bool WriteEmptyFile(
            string filePath,
            bool bWriteEmptyData)
        {
            if (!bWriteEmptyData)
            {
                return false;
            }

            using (OpenFileStream(filePath, IOFileMode.Truncate))
            {
                // Do nothing
            }
            return true;
        }

        static void FillLocalInfo(
            DownloadFileInfo fileInfo,
            EolDataConverter eolDataConverter,
            long fileSize)
        {
            // Nothing is recorded unless the file info asks for its local info to be calculated.
            if (!fileInfo.bCalculateFileInfo)
            {
                return;
            }

            // With conversion the content on disk differs from the server's, so the hash and size
            // come from the converter.
            if (eolDataConverter != null)
            {
                fileInfo.SetLocalFileHash(eolDataConverter.GetNewHash());
                fileInfo.SetLocalFileSize(eolDataConverter.GetNewSize());
                return;
            }

            fileInfo.SetLocalFileHash(fileInfo.HashInfo);
            fileInfo.SetLocalFileSize(fileInfo.Size);

            // Without conversion the server's hash and size are used, and the size is corrected
            // only when the file has a different, nonzero length. For example, Size 100 with
            // fileSize 0 keeps 100, while Size 100 with fileSize 120 logs a warning and records
            // 120.
            if (fileInfo.Size == fileSize)
            {
                return;
            }

            if (fileSize == 0)
            {
                // we didn't download anything (sparse files?)
                return;
            }

            // we got the wrong size in the handshake...
            mLog.WarnFormat(
                "The revision {0} size {1} doesn't match with the data size {2}",
                fileInfo.RequestedRevId,
                fileInfo.Size,
                fileSize);

            fileInfo.SetLocalFileSize(fileSize);
        }

        static void DoFullFileEolConversion(
            string filePath,
            EolDataConverter eolDataConverter)
        {
            // The original is first copied to a randomly named file in the same directory. The
            // data is then read back from the copy while the original is truncated and rewritten
            // through the converter, and the copy is deleted even if the conversion throws.
            string tmpFile = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(filePath),
                System.IO.Path.GetRandomFileName());

            IOFile.Copy(
                filePath,
                tmpFile);

            try
            {
                using (IOFileStream reader = new IOFileStream(
                    tmpFile,
                    IOFileMode.Open,
                    IOFileAccess.Read,
                    IOFileShare.ReadWrite))
                {
                    using (IOFileStream writer = OpenFileStream(
                        filePath,
                        IOFileMode.Truncate))
                    {
                        int ioBufferSize = (int)BaseServices.MAX_FRAGMET_SIZE;

                        byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(ioBufferSize * 2);

                        try
                        {
                            while (true)
                            {
                                // Each pass reads at most MAX_FRAGMET_SIZE bytes. The converter is
                                // flushed only once, after the last pass, so its pending state
                                // carries across chunks.
                                int nRead = reader.Read(buffer, 0, ioBufferSize);

                                if (nRead <= 0)
                                {
                                    break;
                                }

                                DoWriteToStream(writer,
                                    buffer,
                                    nRead,
                                    eolDataConverter,
                                    false);
                            }

                            eolDataConverter.Flush(writer);
                        }
                        finally
                        {
                            FlexibleBufferPool.Shared.ReturnBuffer(buffer);
                        }
                    }
                }
            }
            finally
            {
                IOFile.Delete(tmpFile);
            }
        }

        static void DoWriteToStream(
            IOFileStream writer,
            byte[] data,
            int dataLen,
            EolDataConverter eolDataConverter,
            bool bFlushEol)
        {
            if (eolDataConverter == null)
            {
                writer.Write(data, 0, dataLen);
                return;
            }

            // The output buffer is twice the input length, which caps the converted output at
            // double the input.
            byte[] convertedBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(dataLen * 2);
            try
            {
                int bytesConverted;
                eolDataConverter.Convert(
                    data, dataLen, convertedBuffer, out bytesConverted);

                writer.Write(convertedBuffer, 0, bytesConverted);

                if (bFlushEol)
                {
                    eolDataConverter.Flush(writer);
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(convertedBuffer);
            }
        }

        static EolDataConverter GetEolDataConverter(
            string filePath,
            long size,
            EnumRevisionType dataType,
            HashAlgorithmType hashAlgorithmType,
            EolConversionFilter eolConversionFilter)
        {
            Client.Common.EolConversion eolConversion = GetEolConversionMode(
                filePath, size, dataType, eolConversionFilter);

            if (eolConversion == Client.Common.EolConversion.None)
            {
                return null;
            }

            return new EolDataConverter(eolConversion, hashAlgorithmType);
        }

        static Client.Common.EolConversion GetEolConversionMode(
            string filePath,
            long size,
            EnumRevisionType dataType,
            EolConversionFilter eolConversionFilter)
        {
            // Conversion is disabled when there is no filter, when the size is zero or negative,
            // and for any revision that is not a text file. Only otherwise does the file extension
            // decide.
            if (eolConversionFilter == null)
            {
                return Client.Common.EolConversion.None;
            }

            if (size <= 0)
            {
                return Client.Common.EolConversion.None;
            }

            if (dataType != EnumRevisionType.enTextFile)
            {
                return Client.Common.EolConversion.None;
            }

            return eolConversionFilter.GetEolConversionForExtension(filePath);
        }

        static IOFileStream OpenFileStream(string filePath, IOFileMode openFileMode)
        {
            // Opening is tried up to five times with 10 ms pauses between attempts. The fifth
            // failure rethrows its exception.
            int retries = 0;
            int startTime = StatTimer.GetTime();

            IOFileStream openedFileStream = null;
            do
            {
                try
                {
                    retries++;
                    openedFileStream = new IOFileStream(filePath,
                        openFileMode, IOFileAccess.Write, IOFileShare.ReadWrite);
                }
                catch
                {
                    if (retries == 5)
                    {
                        throw;
                    }
                    Thread.Sleep(10);
                }
            }
            while (openedFileStream == null && retries < 5);
            // The elapsed time, retries and pauses included, is added to the stream-creation
            // timer.
            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerCreateWriteFileStream, startTime);
            return openedFileStream;
        }
    }
}
