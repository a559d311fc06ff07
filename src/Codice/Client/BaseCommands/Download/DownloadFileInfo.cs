/*
 * Describes one file to download: where it comes from, which revision, how big it is and where it
 * goes, plus state that the download changes as it runs. The readonly fields are fixed by the
 * constructor. The public mutable fields (error, bWritten, bIsPurged, RevIdToDownload and the
 * write flags) hold progress and results, and error and bIsPurged are volatile. Size drives the
 * choice of path: -1 means raw mode, and otherwise it is compared with
 * BaseServices.MAX_FRAGMET_SIZE to decide on big-file handling and to count segments.
 */
using System;

using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    public class DownloadFileInfo
    {
        public readonly string Server;
        public readonly RepId RepId;
        public readonly long RequestedRevId;
        public readonly long Size;
        public readonly HashInfo HashInfo;
        public readonly EnumRevisionType DataType;
        public readonly bool bCalculateFileInfo;
        public readonly string outputfile;
        public readonly bool bFileExist;

        /// <summary>
        /// Any non-empty error string marks the file as failed.
        /// </summary>
        public bool IsCorrect { get { return error == string.Empty; } }
        public bool IsRawMode { get { return Size == -1; } }
        public bool IsBigFile { get { return Size >= BaseServices.MAX_FRAGMET_SIZE; } }

        public bool bWriteEmptyData = true;
        public bool bWriteSymlinkContentToFile;
        public bool bWritten;
        public volatile bool bIsPurged;
        /// <summary>
        /// Volatile, because more than one thread may read or write it.
        /// </summary>
        public volatile string error = string.Empty;
        /// <summary>
        /// Starts equal to RequestedRevId. Assigning another revision makes IsRestoringMissingData
        /// return true.
        /// </summary>
        public long RevIdToDownload = -1;

        public DownloadFileInfo(
            string server,
            RepId repId,
            long requestedRevId,
            long size,
            HashInfo hashInfo,
            EnumRevisionType dataType,
            bool bCalculateFileInfo,
            string outputfile,
            bool bFileExist)
        {
            Server = server;
            RepId = repId;
            RequestedRevId = requestedRevId;
            Size = size;
            HashInfo = hashInfo;
            DataType = dataType;
            this.outputfile = outputfile;
            this.bFileExist = bFileExist;
            this.bCalculateFileInfo = bCalculateFileInfo;

            // Until this is changed, IsRestoringMissingData is false.
            RevIdToDownload = RequestedRevId;
        }

        public void SetLocalFileTimestamp(DateTime timestamp)
        {
            mFileLocalTimestamp = timestamp;
        }

        public void SetLocalFileSize(long size)
        {
            mFileLocalSize = size;
        }

        public void SetLocalFileHash(HashInfo hash)
        {
            mFileLocalHash = hash;
        }

        /// <summary>
        /// Returns null unless the file was built with bCalculateFileInfo. Otherwise it packs
        /// whatever the three SetLocalFile* calls stored, and any value never set keeps its
        /// default.
        /// </summary>
        public FileLocalInfo GetCalculatedLocalFileInfo()
        {
            if (!bCalculateFileInfo)
                return null;

            return new FileLocalInfo(
                mFileLocalTimestamp, mFileLocalSize, mFileLocalHash);
        }

        public bool IsRestoringMissingData()
        {
            return RequestedRevId != RevIdToDownload;
        }

        /// <summary>
        /// Ceiling division of Size by the fragment size. With a fragment size of 4, a Size of 10
        /// gives (10 + 3) / 4 = 3, and a Size of 0 gives 0. Raw mode (Size -1) returns -1.
        /// </summary>
        internal int GetTotalSegments()
        {
            if (Size == -1)
                return -1;

            return (int)((Size + BaseServices.MAX_FRAGMET_SIZE - 1) / BaseServices.MAX_FRAGMET_SIZE);
        }

        DateTime mFileLocalTimestamp;
        long mFileLocalSize;
        HashInfo mFileLocalHash;
    }
}
