/*
 * Keeps the info of each finished file in a list guarded by locking that list itself. Every reader
 * returns a new list, so callers never see later additions and need no lock of their own.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Download
{
    /// <summary>
    /// The files a downloader has written, in the order they were finished. Safe to use from
    /// several download threads.
    /// </summary>
    public class DownloadedFiles
    {
        public void Add(DownloadFileInfo fileInfo)
        {
            lock (mFileInfos)
            {
                mFileInfos.Add(fileInfo);
            }
        }

        public List<string> GetFiles()
        {
            lock (mFileInfos)
            {
                List<string> result = new List<string>(mFileInfos.Count);

                foreach (DownloadFileInfo fileInfo in mFileInfos)
                    result.Add(fileInfo.outputfile);

                return result;
            }
        }

        public List<DownloadFileInfo> GetFileInfos()
        {
            lock (mFileInfos)
            {
                return new List<DownloadFileInfo>(mFileInfos);
            }
        }

        public List<DownloadFileInfo> GetAndClearFileInfos()
        {
            lock (mFileInfos)
            {
                // The copy and the clear happen under one lock, so a file added at the same time
                // lands in either this result or the next one, and none is lost.
                List<DownloadFileInfo> result = new List<DownloadFileInfo>(mFileInfos);
                mFileInfos.Clear();
                return result;
            }
        }

        readonly List<DownloadFileInfo> mFileInfos = new List<DownloadFileInfo>();
    }
}
